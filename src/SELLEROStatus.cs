using System;
using System.Data;

namespace SELLERO
{
    /// <summary>
    /// Nine flags. A new instance has all of them false. The order AutoMode, CondOk, TemperatureOk,
    /// HaveAlarms, ProcessorOk, VoltageOk, ConnectOk, HaveErrors, WasConnection is shared by
    /// GetXmlValue, LoadFromXmlValue and the masks of MustRunScript.
    /// </summary>
    [Serializable]
    public class SELLEROStatus
    {
        #region Statuses
        bool autoMode;
        /// <summary>
        /// включен ли автоматический режим
        /// </summary>
        public bool AutoMode
        {
            get { return autoMode; }
            set { autoMode = value; }
        }
        bool condOk;
        /// <summary>
        /// все ли в порядке с кондиционером
        /// </summary>
        public bool CondOk
        {
            get { return condOk; }
            set { condOk = value; }
        }
        bool temperatureOk;
        /// <summary>
        /// температрура в СРК в норме
        /// </summary>
        public bool TemperatureOk
        {
            get { return temperatureOk; }
            set { temperatureOk = value; }
        }
        bool haveAlarms;
        /// <summary>
        /// есть ли в системе аварии
        /// (или были)
        /// </summary>
        public bool HaveAlarms
        {
            get { return haveAlarms; }
            set { haveAlarms = value; }
        }
        bool processorOk;
        /// <summary>
        /// в рабочем ли процессоре напряжение в норме
        /// </summary>
        public bool ProcessorOk
        {
            get { return processorOk; }
            set { processorOk = value; }
        }
        bool voltageOk;
        /// <summary>
        /// есть ли 220 В
        /// </summary>
        public bool VoltageOk
        {
            get { return voltageOk; }
            set { voltageOk = value; }
        }
        bool connectOk;
        /// <summary>
        /// все ли в порядке со связью по радиоканалу
        /// </summary>
        public bool ConnectOk
        {
            get { return connectOk; }
            set { connectOk = value; }
        }
        bool haveErrors;
        /// <summary>
        /// есть ли аппаратные ошибки
        /// </summary>
        public bool HaveErrors
        {
            get { return haveErrors; }
            set { haveErrors = value; }
        }
 
        bool wasConnection;
        /// <summary>
        /// было ли связь (ставится, если связь подтверждена
        /// конрольным байтом)
        /// </summary>
        public bool WasConnection
        {
            get { return wasConnection;}
            set { wasConnection = value; }
        }
        #endregion
        public SELLEROStatus()
        {
        }

        /// <summary>
        /// A set bit 0 gives AutoMode true. A set bit in 1 to 7 gives that flag false. Example:
        /// 0x21 sets bits 0 and 5, so AutoMode is true, VoltageOk is false and the rest are true.
        /// </summary>
        public void FillFromByte(byte value)
        {
            byte and_res;
            /* b0
             * Режим работы 

                Значения:
                0 – мануальный (дистанционное включение разрешено)
                1 – автомат (дистанционное включение запрещено) 
             
             */
            and_res = (byte)(value & 0x01);
            if (and_res == 1)
            {
                autoMode = true;
            }
            else
            {
                autoMode = false;
            }

            /* b1 
             * Факт отключения кондиционера системой контроля САО-02

                Значения:
                0 – норма
                1 – ошибка кондиционера
             */
            and_res = (byte)(value & 0x02);
            if (and_res == 2)
            {
                condOk = false;
            }
            else
            {
                condOk = true;
            }
            /*b2 
             * Температура СРК выше 50 °С или ниже 15 °С* 

                Значения:
                0 – норма
                1 – ошибка значения температуры
             */
            and_res = (byte)(value & 0x04);
            if (and_res == 4)
            {
                temperatureOk = false;
            }
            else
            {
                temperatureOk = true;
            }
            /* b3 Наличие активных аварий.

                Значения:
                0 – Есть. Нажмите кнопку «Открыть окно аварийных сигналов»
                для просмотра и сброса аварий
                1 – Нет
             */
            and_res = (byte)(value & 0x08);
            // HaveAlarms is true when bit 3 is clear.
            if (and_res == 8)
            {
                haveAlarms = false;
            }
            else
            {
                haveAlarms = true;
            }

            /*b4 Питание рабочего процессора ок.

                Значения:
                0 – норма
                1 – ошибка питания процессора
             */
            and_res = (byte)(value & 0x10);
            if (and_res == 16)
            {
                processorOk = false;
            }
            else
            {
                processorOk = true;
            }
            /*
             b5 – Напряжение питания [220 В] есть

                Значения:
                0 – норма
                1 – ошибка напряжения
            */
            and_res = (byte)(value & 0x20);
            if (and_res == 32)
            {
                voltageOk = false;
            }
            else
            {
                voltageOk = true;
            }

            /* b6 - Связь с НКВД есть (после перезагрузки считать норма)
       
                Значения:
                0 – норма
                1 – ошибка коммуникации
			*/
            and_res = (byte)(value & 0x40);
            if (and_res == 64)
            {
                connectOk = false;
            }
            else
            {
                connectOk = true;
            }

            /* b7 - Отсутствие ошибок 


                Значения:
                0 – норма

                1 – есть ошибки
			*/
            and_res = (byte)(value & 0x80);
            // HaveErrors is true when bit 7 is clear.
            if (and_res == 128)
            {
                haveErrors = false;
            }
            else
            {
                haveErrors = true;
            }
            // Set to true whatever the byte holds.
            wasConnection = true;
        }

        /// <summary>
        /// пишет себя в строку
        /// </summary>
        /// <param name="sql">connector to access database</param>
        /// <param name="table_name">имя таблицы. т.е. "dbo.Status" или "dbo.Traps</param>
        /// <param name="id">val of primary key</param>
        public void WriteSelfInSQL(SQL sql, string table_name, int id)
        {
            // Only updates an existing row. It never inserts, and ids of 0 or less are skipped
            // without error.
            if (id > 0)
            {
                string query = "UPDATE " + table_name + " SET autoMode=" + BoolToBit(autoMode) + ", condOk=" + BoolToBit(condOk) + ", temperatureOk=" +
                    BoolToBit(temperatureOk) + ", haveAlarms=" + BoolToBit(haveAlarms) + ", processorOk=" + BoolToBit(processorOk) + ", voltageOk=" +
                    BoolToBit(voltageOk) + ", connectOk=" + BoolToBit(connectOk) + ", haveErrors=" + BoolToBit(haveErrors) +
                    ", wasConnection=" + BoolToBit(wasConnection) + " WHERE id=" + id.ToString();

                sql.Query(query);
            }
        }
        /// <summary>
        /// Text for a bit column in the SQL statement.
        /// </summary>
        string BoolToBit(bool value)
        {
            if (value == true) return "1";
            return "0";
        }

        /// <summary>
        /// Column names must match the field names and hold non-null bits. On a missing row, a null
        /// or a wrong type the error is swallowed: fields read before the failure keep the new
        /// values and the rest keep their old ones.
        /// </summary>
        public void FillFromSQL(SQL sql, string table_name, int row_id)
        {
            try
            {
                DataRow r = sql.GetTable("SELECT * FROM " + table_name + " WHERE id = " + row_id.ToString()).Rows[0];

                autoMode = (bool)r["autoMode"];
                condOk = (bool)r["condOk"];
                temperatureOk = (bool)r["temperatureOk"];
                haveAlarms = (bool)r["haveAlarms"];
                processorOk = (bool)r["processorOk"];
                voltageOk = (bool)r["voltageOk"];
                connectOk = (bool)r["connectOk"];
                haveErrors = (bool)r["haveErrors"];
                wasConnection = (bool)r["wasConnection"];
            }
            catch
            {
                // не пашет, не судьба.
            }
        }

        /// <summary>
        /// Nine characters of '1' or '0' in the shared flag order. Example: a status from
        /// FillFromByte(0x21) gives "111110111".
        /// </summary>
        public string GetXmlValue()
        {
            string ret = "";

            if (autoMode == true) ret += "1";
            else ret += "0";

            if (condOk == true) ret += "1";
            else ret += "0";

            if (temperatureOk == true) ret += "1";
            else ret += "0";

            if (haveAlarms == true) ret += "1";
            else ret += "0";

            if (processorOk == true) ret += "1";
            else ret += "0";

            if (voltageOk == true) ret += "1";
            else ret += "0";

            if (connectOk == true) ret += "1";
            else ret += "0";

            if (haveErrors == true) ret += "1";
            else ret += "0";

            if (wasConnection == true) ret += "1";
            else ret += "0";
            return ret;
        }
        /// <summary>
        /// Reverses GetXmlValue. Any character other than '1' reads as false. Null or a length
        /// other than 9 throws before any field changes.
        /// </summary>
        public void LoadFromXmlValue(string _value)
        {
            if (_value != null)
            {
                if (_value.Length == 9)
                {
                    autoMode = _value[0] == '1';
                    condOk = _value[1] == '1';
                    temperatureOk = _value[2] == '1';
                    haveAlarms = _value[3] == '1';
                    processorOk = _value[4] == '1';
                    voltageOk = _value[5] == '1';
                    connectOk = _value[6] == '1';
                    haveErrors = _value[7] == '1';
                    wasConnection = _value[8] == '1';
                }
                else throw new Exception("SELLEROStatus.LoadFromXmlValue(): incorrect value (" + _value + ")");
            }
            else throw new Exception("SELLEROStatus.LoadFromXmlValue(): incorrect value (null)"); 
        }

        /// <summary>
        /// основывается на какиз-нибудь правилах
        /// чтобы определить, нужно ли выполнить заданный
        /// скрипт
        /// для этого можно использовать строки, по которым проверяется
        /// состояние этого статуса
        /// </summary>
        /// <param name="_trueValues">состояние статуса, при котором надо выполнять скрипт (nine-length)</param>
        /// <param name="_falseValues">строка, при котором надо выполнять скрипт (nine-length) </param>
        /// <returns></returns>
        public bool MustRunScript(string _trueValues, string _falseValues)
        {
            // A '1' at position i fires when flag i is true in _trueValues, or when flag i is
            // false in _falseValues. Any match returns true. Each string needs at least nine
            // characters, or indexing past its end throws. Example: "000000000" and "000000001"
            // fire only when WasConnection is false.
            if ((autoMode == true && _trueValues[0] == '1') ||
                (condOk == true && _trueValues[1] == '1') ||
                (temperatureOk == true && _trueValues[2] == '1') ||
                (haveAlarms == true && _trueValues[3] == '1') ||
                (processorOk == true && _trueValues[4] == '1') ||
                (voltageOk == true && _trueValues[5] == '1') ||
                (connectOk == true && _trueValues[6] == '1') ||
                (haveErrors == true && _trueValues[7] == '1') ||
                (wasConnection == true && _trueValues[8] == '1') ||

                (autoMode == false && _falseValues[0] == '1') ||
                (condOk == false && _falseValues[1] == '1') ||
                (temperatureOk == false && _falseValues[2] == '1') ||
                (haveAlarms == false && _falseValues[3] == '1') ||
                (processorOk == false && _falseValues[4] == '1') ||
                (voltageOk == false && _falseValues[5] == '1') ||
                (connectOk == false && _falseValues[6] == '1') ||
                (haveErrors == false && _falseValues[7] == '1') ||
                (wasConnection == false && _falseValues[8] == '1'))
                return true;
            return false;

        }

        public override string ToString()
        {
            string ret = "";

            ret += "Управление: ";
            // AutoMode false prints the first label.
            if (autoMode == false) ret += "система; ";
            else ret += "автоном; ";
            ret += "Связь: ";
            if (wasConnection == false) ret += "нет; ";
            else ret += "есть; ";


            // Covers every flag except AutoMode, so the error list appears when any of them is
            // false, or when HaveAlarms is true. Only the WasConnection entry ends with a period.
            if (condOk == false || temperatureOk == false || haveAlarms == true || processorOk == false || voltageOk == false
                || connectOk == false || haveErrors == false || wasConnection == false)
            {
                ret += "Ошибки: ";
                if (condOk == false)
                    ret += "ошибка кондиционера; ";
                if (temperatureOk == false)
                    ret += "ошибка значения температуры; ";
                if (haveAlarms == true)
                    ret += "есть аварийные сигналы; ";
                if (processorOk == false)
                    ret += "ошибка питания процессора; ";
                if (voltageOk == false)
                    ret += "ошибка напряжения 220 В; ";
                if (connectOk == false)
                    ret += "ошибка коммуникации; ";
                if (haveErrors == false)
                    ret += "аппаратная ошибка СРК; ";
                if (wasConnection == false)
                    ret += "потеряно соединение с устройством.";
            }
            else
            {
                ret += "Ошибок не было.";
            }
            return ret;
        }
    }
}
