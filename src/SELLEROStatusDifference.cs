/*
 * Compares a current and a previous SELLEROStatus flag by flag and records, for each of the nine
 * flags, 0 when it stayed the same, 1 when it became true and -1 when it became false, along with
 * the count of changed flags. The constructor also marks a likely device restart when nothing
 * changed and the current flags sit in the state a zero status byte produces.
 * WillShowCurrentChange then judges the recorded changes against a TrapFilter, and RemoveOneChange
 * clears them one at a time in its own fixed order.
 */
namespace SELLERO
{
    public class SELLEROStatusDifference
    {
        // статусы
        // 0 - осталось как было
        // 1 - стало true
        // -1 - стало false
        public int AutoModeChanged;
        /// <summary>
        /// Each of these change fields uses the same 0, 1, -1 coding as AutoModeChanged.
        /// </summary>
        public int CondOkChanged;
        public int TemperatureOkChanged;
        public int HaveAlarmsChanged;
        public int ProcessorOkChanged;
        public int VoltageOkChanged;
        public int ConnectOkChanged;
        public int HaveErrorsChanged;
        public int WasConnectionChanged;
        /// <summary>
        /// Only the constructor sets this, and only to true; otherwise it keeps the default false.
        /// </summary>
        public bool DeviceRestarted;
        /// <summary>
        /// Count of flags that differ between the two snapshots, from 0 to 9; RemoveOneChange
        /// leaves it unchanged.
        /// </summary>
        public int NumOfChanges;

        /// <summary>
        /// Both statuses must be non-null, since every comparison reads their properties directly;
        /// the local count is copied to NumOfChanges only at the end.
        /// </summary>
        public SELLEROStatusDifference(SELLEROStatus current_status, SELLEROStatus previous_status)
        {
            int numOfChanges = 0;

            // Example: previous AutoMode false and current true gives AutoModeChanged 1 and adds
            // one to the count; true to false gives -1.
            if (current_status.AutoMode == previous_status.AutoMode)
                AutoModeChanged = 0;
            else
            {
                if (current_status.AutoMode == true) AutoModeChanged = 1;
                else AutoModeChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.CondOk == previous_status.CondOk)
                CondOkChanged = 0;
            else
            {
                if (current_status.CondOk == true) CondOkChanged = 1;
                else CondOkChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.TemperatureOk == previous_status.TemperatureOk)
                TemperatureOkChanged = 0;
            else
            {
                if (current_status.TemperatureOk == true) TemperatureOkChanged = 1;
                else TemperatureOkChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.HaveAlarms == previous_status.HaveAlarms)
                HaveAlarmsChanged = 0;
            else
            {
                if (current_status.HaveAlarms == true) HaveAlarmsChanged = 1;
                else HaveAlarmsChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.ProcessorOk == previous_status.ProcessorOk)
                ProcessorOkChanged = 0;
            else
            {
                if (current_status.ProcessorOk == true) ProcessorOkChanged = 1;
                else ProcessorOkChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.VoltageOk == previous_status.VoltageOk)
                VoltageOkChanged = 0;
            else
            {
                if (current_status.VoltageOk == true) VoltageOkChanged = 1;
                else VoltageOkChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.ConnectOk == previous_status.ConnectOk)
                ConnectOkChanged = 0;
            else
            {
                if (current_status.ConnectOk == true) ConnectOkChanged = 1;
                else ConnectOkChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.HaveErrors == previous_status.HaveErrors)
                HaveErrorsChanged = 0;
            else
            {
                if (current_status.HaveErrors == true) HaveErrorsChanged = 1;
                else HaveErrorsChanged = -1;
                numOfChanges += 1;
            }
            if (current_status.WasConnection == previous_status.WasConnection)
                WasConnectionChanged = 0;
            else
            {
                if (current_status.WasConnection == true) WasConnectionChanged = 1;
                else WasConnectionChanged = -1;
                numOfChanges += 1;
            }

            // AutoMode is not part of this test. Per SELLEROStatus.FillFromByte, a byte of 0x00
            // sets every other flag true, including HaveAlarms and HaveErrors, which are true when
            // their bits are clear, so two consecutive 0x00 readings give no changes and set
            // DeviceRestarted.
            if (numOfChanges == 0
                && current_status.CondOk == true
                && current_status.ConnectOk == true
                && current_status.HaveAlarms == true
                && current_status.HaveErrors == true
                && current_status.ProcessorOk == true
                && current_status.TemperatureOk == true
                && current_status.VoltageOk == true
                && current_status.WasConnection == true
               )
            {
                DeviceRestarted = true;
            }

            NumOfChanges = numOfChanges;
        }
        /// <summary>
        /// Checks the changed flags in this fixed order and returns whether the first changed one
        /// has its direction enabled in the filter; once show_change is true, later flags can no
        /// longer force false, and with no changes the result is false. Example: WasConnection went
        /// false with WasConnectionChangedToFalse set and HaveErrors went true with
        /// HaveErrorsChangedToTrue cleared gives true; swap the two switches and it returns false
        /// in the first block.
        /// </summary>
        public bool WillShowCurrentChange(TrapFilter filter)
        {
            bool show_change = false;

            if (WasConnectionChanged == -1 && filter.WasConnectionChangedToFalse == true) show_change = true;
            if (WasConnectionChanged == 1 && filter.WasConnectionChangedToTrue == true) show_change = true;
            // A changed flag whose direction is switched off ends the check here, unless an
            // earlier flag already allowed the change.
            if (WasConnectionChanged != 0 && show_change == false) return false;

            if (HaveErrorsChanged == -1 && filter.HaveErrorsChangedToFalse == true) show_change = true;
            if (HaveErrorsChanged == 1 && filter.HaveErrorsChangedToTrue == true) show_change = true;
            if (HaveErrorsChanged != 0 && show_change == false) return false;

            if (ConnectOkChanged == -1 && filter.ConnectOkChangedToFalse == true) show_change = true;
            if (ConnectOkChanged == 1 && filter.ConnectOkChangedToTrue == true) show_change = true;
            if (ConnectOkChanged != 0 && show_change == false) return false;

            if (VoltageOkChanged == -1 && filter.VoltageOkChangedToFalse == true) show_change = true;
            if (VoltageOkChanged == 1 && filter.VoltageOkChangedToTrue == true) show_change = true;
            if (VoltageOkChanged != 0 && show_change == false) return false;

            if (ProcessorOkChanged == -1 && filter.ProcessorOkChangedToFalse == true) show_change = true;
            if (ProcessorOkChanged == 1 && filter.ProcessorOkChangedToTrue == true) show_change = true;
            if (ProcessorOkChanged != 0 && show_change == false) return false;

            if (HaveAlarmsChanged == -1 && filter.HaveAlarmsChangedToFalse == true) show_change = true;
            if (HaveAlarmsChanged == 1 && filter.HaveAlarmsChangedToTrue == true) show_change = true;            
            if (HaveAlarmsChanged != 0 && show_change == false) return false;

            if (TemperatureOkChanged == -1 && filter.TemperatureOkChangedToFalse == true) show_change = true;
            if (TemperatureOkChanged == 1 && filter.TemperatureOkChangedToTrue == true) show_change = true;
            if (TemperatureOkChanged != 0 && show_change == false) return false;

            if (CondOkChanged == -1 && filter.CondOkChangedToFalse == true) show_change = true;
            if (CondOkChanged == 1 && filter.CondOkChangedToTrue == true) show_change = true;
            if (CondOkChanged != 0 && show_change == false) return false;

            if (AutoModeChanged == -1 && filter.AutoModeChangedToFalse == true) show_change = true;
            if (AutoModeChanged == 1 && filter.AutoModeChangedToTrue == true) show_change = true;
            if (AutoModeChanged != 0 && show_change == false) return false;

            // Reached only when no changed flag was rejected first; false here means nothing
            // changed.
            return show_change;
        }
        /// <summary>
        /// Zeroes the first nonzero change in an order that differs from WillShowCurrentChange's,
        /// so repeated calls clear changes one by one and do nothing once none remain; NumOfChanges
        /// and DeviceRestarted stay as they were.
        /// </summary>
        public void RemoveOneChange()
        {
            if (WasConnectionChanged != 0) WasConnectionChanged = 0;
            else if (VoltageOkChanged != 0) VoltageOkChanged = 0;
            else if (TemperatureOkChanged != 0) TemperatureOkChanged = 0;
            else if (ProcessorOkChanged != 0) ProcessorOkChanged = 0;
            else if (HaveErrorsChanged != 0) HaveErrorsChanged = 0;
            else if (HaveAlarmsChanged != 0) HaveAlarmsChanged = 0;
            else if (ConnectOkChanged != 0) ConnectOkChanged = 0;
            else if (CondOkChanged != 0) CondOkChanged = 0;
            else if (AutoModeChanged != 0) AutoModeChanged = 0;
        }
    }
}
