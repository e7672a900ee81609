// The library's one short example: stores each status byte of a unit as a trap, prints what
// changed since the unit's previous trap and mails the status when the change is to be shown.
// Usage: Monitor <sql host> <smtp host> <smtp port> <recipients> <unit id> <status byte>...
using System;
using SELLERO;

namespace Monitor
{
    /// <summary>The caller's log writer: messages to the server log, exceptions to the error log.</summary>
    class Log : DebugBase
    {
        protected override void RegisterTimerEvent()
        {
            flushTimer.Elapsed += flushTimer_Elapsed;
            flushTimer.Start();
        }

        public override void AddMessage(string message)
        {
            WriteTextToBuffer(serverLogFileName, message);
        }

        public override void AddException(Exception ee)
        {
            WriteTextToBuffer(serverErrorFileName, ee.ToString());
        }

        public override void AddException(string message)
        {
            WriteTextToBuffer(serverErrorFileName, message);
        }

        public override void AddSQLException(Exception ee, string query)
        {
            WriteTextToBuffer(serverErrorFileName, query + Environment.NewLine + ee.Message);
        }

        public override void AddGlobalException(string message)
        {
            WriteTextToBuffer(serverErrorFileName, message);
        }

        /// <summary>Stops the timer and writes the lines still queued.</summary>
        public void Flush()
        {
            flushTimer.Stop();
            flushTimer_Elapsed(null, null);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: Monitor <sql host> <smtp host> <smtp port> <recipients> <unit id> <status byte>...");
                return 2;
            }
            int unitId = int.Parse(args[4]);
            Log log = new Log();
            SQL sql = new SQL(log, args[0], "SELLERO", "sa", "sa", false);
            if (!sql.Connect())
            {
                Console.WriteLine(sql.LastError);
                log.Flush();
                return 1;
            }
            SimpleMailer mailer = new SimpleMailer(args[1], int.Parse(args[2]), "monitor", "", "monitor@example.com");

            for (int i = 5; i < args.Length; i++)
            {
                byte value = Convert.ToByte(args[i], 16);
                Trap previous = new Trap(unitId, sql);
                SELLEROStatus status = new SELLEROStatus();
                status.FillFromByte(value);
                Trap trap = new Trap(unitId, DateTime.Now);
                trap.Status = status;
                trap.WriteSelfInSQL(sql);

                SELLEROStatusDifference difference = new SELLEROStatusDifference(status, previous.Status);
                string line = "0x" + value.ToString("X2") + ": " + status + " Changes: " + difference.NumOfChanges + "; restarted: " + difference.DeviceRestarted;
                Console.WriteLine(line);
                log.AddMessage("unit " + unitId + ", " + line);
                if (difference.WillShowCurrentChange(new TrapFilter()))
                    mailer.Send(args[3], "SELLERO unit " + unitId, status.ToString(), false);
            }

            sql.Disconnect();
            log.Flush();
            return 0;
        }
    }
}
