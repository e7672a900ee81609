namespace SELLERO
{
    /// <summary>
    /// One trap in history together with its read flag for the user.
    /// </summary>
    public struct TrapHistoryElement
    {
        /// <summary>
        /// A value signalizing whether user has already watched this message or not
        /// </summary>
        public bool IsRead;

        /// <summary>
        /// Class instance describing trap message
        /// </summary>
        public Trap Trap;
    }
}
