/*
 * Holds one device's settings as integers: clock and date, NumOfCond, T1 to T5, switch and history
 * periods, a switch window, a mode and adapter type for each of Cond1 to Cond3, a voltage
 * calibration, a nullification value and two password values. Each value has a plain get/set
 * property. FillParametersFromIntArray loads the values from a 24-element array, and
 * FillParametersFromSql loads them from the first matching table row. Neither method sets Password
 * or NewPassword, which change only through their properties. The year is stored in full, and
 * CurrentDateYearDeviceFormat gives the shorter form.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SELLERO
{
    /// <summary>
    /// Instances, including the password fields, can be serialized as a whole.
    /// </summary>
    [Serializable]
    public class SELLERODataAdapter
    {
        /// <summary>
        /// Every field starts at zero and keeps that value until a fill method or setter changes
        /// it.
        /// </summary>
        private int SELLEROSystemNumber = 0;

        private int SELLEROCurrentTimeHour = 0;
        private int SELLEROCurrentTimeMinute = 0;
        private int SELLEROCurrentDateYear = 0;
        private int SELLEROCurrentDateMonth = 0;
        private int SELLEROCurrentDateDay = 0;
        
        private int SELLERONumOfCond = 0;

        private int SRKT1 = 0;
        private int SRKT2 = 0;
        private int SRKT3 = 0;
        private int SRKT4 = 0;
        private int SRKT5 = 0;
        
        private int SELLEROSwitchPeriod = 0;
        private int SELLEROHistoryPeriod = 0;

        private int SELLEROStartSwitchTime = 0;
        private int SELLEROEndSwitchTime = 0;
        
        private int SELLEROCond1ColdOrWarm = 0;
        private int SELLEROCond1AdapterType = 0;
        private int SELLEROCond2ColdOrWarm = 0;
        private int SELLEROCond2AdapterType = 0;
        private int SELLEROCond3ColdOrWarm = 0;
        private int SELLEROCond3AdapterType = 0;

        private int SELLEROVoltageCalibration = 0;

        private int SELLERONullificationNeeded = 0;

        /// <summary>
        /// Neither the array layout nor the table columns read below include this field or
        /// Password.
        /// </summary>
        private int SELLERONewPassword = 0;

        private int SELLEROPassword = 0;


        public int SystemNumber
        {
            get { return SELLEROSystemNumber; }
            set { SELLEROSystemNumber = value; }
        }

        public int CurrentTimeHour
        {
            get { return SELLEROCurrentTimeHour; }
            set { SELLEROCurrentTimeHour = value; }
        }      

        public int CurrentTimeMinute
        {
            get { return SELLEROCurrentTimeMinute; }
            set { SELLEROCurrentTimeMinute = value; }
        }

        public int CurrentDateYear
        {
            get { return SELLEROCurrentDateYear; }
            set { SELLEROCurrentDateYear = value; }
        }

        /// <summary>
        /// Read-only inverse of the +2000 added in FillParametersFromIntArray; for a year loaded
        /// from the database, it returns the full year minus 2000.
        /// </summary>
        public int CurrentDateYearDeviceFormat
        {
            get { return SELLEROCurrentDateYear - 2000; }
        }

        public int CurrentDateMonth
        {
            get { return SELLEROCurrentDateMonth; }
            set { SELLEROCurrentDateMonth = value; }
        }

        public int CurrentDateDay
        {
            get { return SELLEROCurrentDateDay; }
            set { SELLEROCurrentDateDay = value; }
        }
        

        public int NumOfCond
        {
            get { return SELLERONumOfCond; }
            set { SELLERONumOfCond = value; }
        }

        public int T1
        {
            get { return SRKT1; }
            set { SRKT1 = value; }
        }

        public int T2
        {
            get { return SRKT2; }
            set { SRKT2 = value; }
        }

        public int T3
        {
            get { return SRKT3; }
            set { SRKT3 = value; }
        }

        public int T4
        {
            get { return SRKT4; }
            set { SRKT4 = value; }
        }

        public int T5
        {
            get { return SRKT5; }
            set { SRKT5 = value; }
        }


        public int SwitchPeriod
        {
            get { return SELLEROSwitchPeriod; }
            set { SELLEROSwitchPeriod = value; }
        }

        public int HistoryPeriod
        {
            get { return SELLEROHistoryPeriod; }
            set { SELLEROHistoryPeriod = value; }
        }

        public int StartSwitchTime
        {
            get { return SELLEROStartSwitchTime; }
            set { SELLEROStartSwitchTime = value; }
        }

        public int EndSwitchTime
        {
            get { return SELLEROEndSwitchTime; }
            set { SELLEROEndSwitchTime = value; }
        }

        public int Cond1ColdOrWarm
        {
            get { return SELLEROCond1ColdOrWarm; }
            set { SELLEROCond1ColdOrWarm = value; }
        }

        public int Cond1AdapterType
        {
            get { return SELLEROCond1AdapterType; }
            set { SELLEROCond1AdapterType = value; }
        }


        public int Cond2ColdOrWarm
        {
            get { return SELLEROCond2ColdOrWarm; }
            set { SELLEROCond2ColdOrWarm = value; }
        }

        public int Cond2AdapterType
        {
            get { return SELLEROCond2AdapterType; }
            set { SELLEROCond2AdapterType = value; }
        }


        public int Cond3ColdOrWarm
        {
            get { return SELLEROCond3ColdOrWarm; }
            set { SELLEROCond3ColdOrWarm = value; }
        }

        public int Cond3AdapterType
        {
            get { return SELLEROCond3AdapterType; }
            set { SELLEROCond3AdapterType = value; }
        }

        public int VoltageCalibration
        {
            get { return SELLEROVoltageCalibration; }
            set { SELLEROVoltageCalibration = value; }
        }

        public int NullificationNeeded
        {
            get { return SELLERONullificationNeeded; }
            set { SELLERONullificationNeeded = value; }
        }

        public int NewPassword
        {
            get { return SELLERONewPassword; }
            set { SELLERONewPassword = value; }
        }

        public int Password
        {
            get { return SELLEROPassword; }
            set { SELLEROPassword = value; }
        }

        /// <summary>
        /// Index layout: 0 system number, 1 hour, 2 minute, 3 year offset, 4 month, 5 day, 6
        /// NumOfCond, 7 to 11 T1 to T5, 12 switch period, 13 history period, 14 and 15 switch start
        /// and end, 16 to 21 mode then adapter type for Cond1, Cond2 and Cond3, 22 voltage
        /// calibration, 23 nullification.
        /// </summary>
        public void FillParametersFromIntArray(int[] array)
        {
            // Any other length is silently ignored and every field keeps its old value; a null
            // array throws here.
            if (array.Length == 24)
            {
                SELLEROSystemNumber = array[0];
                SELLEROCurrentTimeHour = array[1];
                SELLEROCurrentTimeMinute = array[2];
                // The array carries the year as an offset from 2000; the full year is stored,
                // which CurrentDateYear then returns.
                SELLEROCurrentDateYear = array[3] + 2000;
                SELLEROCurrentDateMonth = array[4];
                SELLEROCurrentDateDay = array[5];

                SELLERONumOfCond = array[6];

                SRKT1 = array[7];
                SRKT2 = array[8];
                SRKT3 = array[9];
                SRKT4 = array[10];
                SRKT5 = array[11];

                SELLEROSwitchPeriod = array[12];
                SELLEROHistoryPeriod = array[13];

                SELLEROStartSwitchTime = array[14];
                SELLEROEndSwitchTime = array[15];

                SELLEROCond1ColdOrWarm = array[16];
                SELLEROCond1AdapterType = array[17];              

                SELLEROCond2ColdOrWarm = array[18];                
                SELLEROCond2AdapterType = array[19];

                SELLEROCond3ColdOrWarm = array[20];
                SELLEROCond3AdapterType = array[21];

                SELLEROVoltageCalibration = array[22];
                 
                SELLERONullificationNeeded = array[23];
            }
        }

        /// <summary>
        /// Returns true after loading the first row whose device_id equals id, or false with all
        /// fields unchanged when no row matches. The query text is built by concatenating
        /// table_name and id.
        /// </summary>
        public bool FillParametersFromSql(SQL sql, int id, string table_name)
        {
            DataTable table = sql.GetTable("SELECT * FROM " + table_name + " WHERE device_id=" + id);

            if (table.Rows.Count > 0)
            {
                // Each cast unboxes, so a column must hold a boxed Int32. A DBNull or another
                // numeric type throws InvalidCastException, and fields assigned before that point
                // keep their new values.
                SELLEROSystemNumber = (int)(table.Rows[0]["systemNumber"]);

                // The value goes through ToString and DateTime.Parse with the current culture;
                // only hour, minute and date are kept, so seconds are dropped.
                DateTime date = DateTime.Parse(table.Rows[0]["currentTime"].ToString());

                SELLEROCurrentTimeHour = date.Hour;
                SELLEROCurrentTimeMinute = date.Minute;
                SELLEROCurrentDateYear = date.Year;
                SELLEROCurrentDateMonth = date.Month;
                SELLEROCurrentDateDay = date.Day;

                SELLERONumOfCond = (int)(table.Rows[0]["numOfCond"]);

                SRKT1 = (int)(table.Rows[0]["t1"]);
                SRKT2 = (int)(table.Rows[0]["t2"]);
                SRKT3 = (int)(table.Rows[0]["t3"]);
                SRKT4 = (int)(table.Rows[0]["t4"]);
                SRKT5 = (int)(table.Rows[0]["t5"]);
                
                SELLEROSwitchPeriod = (int)(table.Rows[0]["switchPeriod"]);
                SELLEROHistoryPeriod = (int)(table.Rows[0]["historyPeriod"]);

                SELLEROStartSwitchTime = (int)(table.Rows[0]["switchStartTime"]);
                SELLEROEndSwitchTime = (int)(table.Rows[0]["switchEndTime"]);

                // The mode columns fill the ColdOrWarm fields.
                SELLEROCond1ColdOrWarm = (int)(table.Rows[0]["cond1_mode"]);
                SELLEROCond1AdapterType = (int)(table.Rows[0]["cond1_adapter_type"]);

                SELLEROCond2ColdOrWarm = (int)(table.Rows[0]["cond2_mode"]);
                SELLEROCond2AdapterType = (int)(table.Rows[0]["cond2_adapter_type"]);

                SELLEROCond3ColdOrWarm = (int)(table.Rows[0]["cond3_mode"]);
                SELLEROCond3AdapterType = (int)(table.Rows[0]["cond3_adapter_type"]);
                SELLEROVoltageCalibration = (int)(table.Rows[0]["u_calibration"]);
                SELLERONullificationNeeded = (int)(table.Rows[0]["must_null"]);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads from dbo.DevicesStatus.
        /// </summary>
        public bool FillParametersFromSql(SQL sql, int id)
        {
            return FillParametersFromSql(sql, id, "dbo.DevicesStatus");
        }
    }
}
