using System;
using System.Data;
using System.Runtime.CompilerServices;

namespace SELLERO
{
    [Serializable]
    public class Trap
    {
        SELLEROStatus status;

        public SELLEROStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        int device_id;

        public int DeviceId
        {
            get { return device_id; }
            set { device_id = value; }
        }

        string host;

        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        DateTime whenSend;

        public DateTime WhenSend
        {
            get { return whenSend; }
            set { whenSend = value; }
        }

        /// <summary>
        /// Status stays null here. WriteSelfInSQL dereferences it, so set Status before writing.
        /// </summary>
        public Trap(int device_Id, DateTime when_send)
        {
            device_id = device_Id;
            whenSend = when_send;
        }

        public Trap(SQL sql, int id_in_table)
        {
            Init(sql, id_in_table);
        }
        /// <summary>
        /// Loads the device's highest-id row. When no row exists, MAX yields DBNull and the int
        /// cast throws. That, or any Init failure, lands in the fallback below, where WhenSend
        /// keeps its default.
        /// </summary>
        public Trap(int _device_id, SQL sql)
        {
            this.device_id = _device_id;
            try
            {
                // берем последний Трап
                int last_id = (int)sql.GetTable("SELECT MAX(id) AS maxx FROM dbo.Traps WHERE device_id = " + device_id.ToString()).Rows[0]["maxx"];
           
                Init(sql, last_id);
            }
            catch
            {
                // если меня там нет, т. е.
                // я еще ни разу не подключался, то создаем новое состояние
                // как будто соединение было потеряно.
                device_id = _device_id;
                status = new SELLEROStatus();
                // Byte 1 decodes to AutoMode true and every other flag true, because bits 1 to 7
                // are clear and FillFromByte always sets WasConnection.
                status.FillFromByte(1); // т.е. ни чего не пришло, т.е. сбой связи
            }
        }
        /// <summary>
        /// Any failure, including a missing row, is rethrown as a plain Exception without the inner
        /// one. FillFromSQL swallows its own errors, so the status can come back partly filled.
        /// </summary>
        void Init(SQL sql, int id_in_table)
        {
            try
            {
                DataRow r = sql.GetTable("SELECT whensend, device_id FROM dbo.Traps WHERE id=" + id_in_table.ToString()).Rows[0];
                // Round-trips the value through text with the current culture.
                whenSend = DateTime.Parse(r["whensend"].ToString());
                device_id = (int)r["device_id"];

                status = new SELLEROStatus();
                status.FillFromSQL(sql, "dbo.Traps", id_in_table);
            }
            catch
            {
                throw new Exception("Error while creating trap from database");
            }
        }

        /// <summary>
        /// Synchronized locks this instance. The lock on sql keeps other writers that lock the same
        /// connector from running between taking the id and inserting that row.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void WriteSelfInSQL(SQL sql)
        {
            int id = -1;
            lock (sql)
            {
                id = sql.GetInsertId("dbo.Traps");
                sql.Query("INSERT INTO dbo.Traps (id, device_id, whensend) VALUES (" +
                    id.ToString() + ", " + device_id.ToString() + ", '" + sql.GetSqlDateFormatted(whenSend) + "')"); 
            }
            // Must follow the INSERT, because the flags are written by an UPDATE of that row.
            // SELLEROStatus.WriteSelfInSQL skips ids of 0 or less, so such an id leaves the flags
            // unwritten.
            status.WriteSelfInSQL(sql, "dbo.Traps", id);
        }
    }
}
