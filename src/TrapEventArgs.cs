/*
 * Event data wrapping a single Trap behind the ETrap property; serializable.
 */
using System;

namespace SELLERO
{
    [Serializable]
    public class TrapEventArgs : EventArgs
    {
        Trap trap;

        public Trap ETrap
        {
            get { return trap; }
            set { trap = value; }
        }
    }
}
