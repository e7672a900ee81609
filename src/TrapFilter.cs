/*
 * Holds one switch per direction for each of the nine status flags, which
 * SELLEROStatusDifference.WillShowCurrentChange reads to decide whether a recorded change is
 * shown.
 */
namespace SELLERO
{
    public class TrapFilter
    {
        /// <summary>
        /// All switches default to true, so a fresh filter lets every change through.
        /// </summary>
        public bool AutoModeChangedToTrue = true;
        public bool CondOkChangedToTrue = true;
        public bool TemperatureOkChangedToTrue = true;
        public bool HaveAlarmsChangedToTrue = true;
        public bool ProcessorOkChangedToTrue = true;
        public bool VoltageOkChangedToTrue = true;
        public bool ConnectOkChangedToTrue = true;
        public bool HaveErrorsChangedToTrue = true;
        public bool WasConnectionChangedToTrue = true;

        /// <summary>
        /// ToFalse switches match changes coded -1, ToTrue switches those coded 1.
        /// </summary>
        public bool AutoModeChangedToFalse = true;
        public bool CondOkChangedToFalse = true;
        public bool TemperatureOkChangedToFalse = true;
        public bool HaveAlarmsChangedToFalse = true;
        public bool ProcessorOkChangedToFalse = true;
        public bool VoltageOkChangedToFalse = true;
        public bool ConnectOkChangedToFalse = true;
        public bool HaveErrorsChangedToFalse = true;
        public bool WasConnectionChangedToFalse = true;
    }
}
