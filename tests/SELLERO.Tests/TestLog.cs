using System;
using SELLERO;

namespace SELLERO.Tests
{
    /// <summary>
    /// The caller's log writer that the library expects: the timer is hooked here, messages go to
    /// the server log and exceptions to the error log through the buffer.
    /// </summary>
    class TestLog : DebugBase
    {
        protected override void RegisterTimerEvent()
        {
            flushTimer.Elapsed += flushTimer_Elapsed;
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
            WriteTextToBuffer(serverErrorFileName, query + ": " + ee.Message);
        }

        public void WriteDirect(string fileName, string message)
        {
            WriteTextToFile(fileName, message, false);
        }

        public void CleanUp(int numOfLinesToLeave, string fileName)
        {
            CleanUpFile(numOfLinesToLeave, fileName);
        }
    }
}
