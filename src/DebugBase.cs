/*
 * Writes log text to files in a MonSELLERO folder under the user's application-data directory.
 * Text reaches disk in one of two ways. WriteTextToFile appends it at once. WriteTextToBuffer
 * queues it in a static per-file queue, which flushTimer_Elapsed later drains into cached
 * StreamWriters on a shared five-second timer. Both paths sometimes call CleanUpFile, which trims
 * a log to its last 150000 non-empty lines and sets a static flag that pauses non-error direct
 * writes during the rewrite. Derived classes supply RegisterTimerEvent and override the
 * AddMessage/AddException family, whose base versions do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;
using System.Data;

namespace SELLERO
{
    public abstract class DebugBase
    {
        #region base for server variables

            /// <summary>
            /// Bare file names; GetFullPath turns each into a path in the log folder, and the
            /// constructor logs timer failures to the error file.
            /// </summary>
            protected const string serverLogFileName = "log_server.txt";
            protected const string serverErrorFileName = "errors_server.txt";
            

        #endregion
            

        /// <summary>
        /// Static, so all instances share one timer; every construction sets its interval again and
        /// calls RegisterTimerEvent again.
        /// </summary>
        protected static System.Timers.Timer flushTimer = new System.Timers.Timer();
        private bool flushWorking = false;
        /// <summary>
        /// Static count of WriteTextToFile calls across all instances and files; every 10000th call
        /// triggers a trim check.
        /// </summary>
        private static int cleanUpCounter = 0;
        /// <summary>
        /// Writers stay open between ticks, keyed by full path, so each flush appends without
        /// reopening; they are closed and reopened only on the random size check.
        /// </summary>
        private Dictionary<string, StreamWriter> streamWriters = new Dictionary<string, StreamWriter>();
        private Dictionary<string, int> cleanFilesCounters = new Dictionary<string, int>();
        private Random randomizer = new Random();
        /// <summary>
        /// Set by CleanUpFile for the whole rewrite; while it is true, WriteTextToFile drops
        /// non-error messages instead of appending to a file that is being replaced.
        /// </summary>
        protected static bool cleaningFile = false;

        #region experimental cashing
        private string pathCached = "";
        /// <summary>
        /// Decides whether GetFullPath rebuilds the folder path or returns pathCached.
        /// </summary>
        private int getFullPathMethodCounter = 0;
        
        #endregion

        public DebugBase()
        {
            try
            {
                flushTimer.Interval = 5000;
            }
            catch (Exception exx)
            {
                WriteTextToFile(DebugBase.serverErrorFileName, "DebugBase.DebugBase(): exception with timer: " + exx.ToString(), true);
            }
            // Runs from the base constructor, so an override executes before the derived
            // constructor's own body.
            RegisterTimerEvent();
        }

        protected abstract void RegisterTimerEvent();

        // Code page 1251, used by CleanUpFile, needs the code-pages provider on .NET.
        static DebugBase()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Counts only non-empty lines; the blank separator lines that both write paths add are not
        /// counted.
        /// </summary>
        private const int maxNumOfLinesInFile = 150000;

        /// <summary>
        /// <buffering>
        /// </summary>
        private static Dictionary<string, Queue<string>> buffer = new Dictionary<string, Queue<string>>();





        /// <summary>
        /// Sends buffered messages to the specified text file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void flushTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // The flag, taken atomically, skips a tick that comes while the previous one is still
            // writing.
            if (Interlocked.Exchange(ref flushWorking, true) == false)
            {
                try
                {
                    int bufferSize = 0;
                    // Queues are copied out while the lock is held, so the file I/O below does not
                    // block WriteTextToBuffer callers; messages queued after the copy wait for the
                    // next tick.
                    Dictionary<string, Queue<string>> localBuffer = new Dictionary<string, Queue<string>>();
                    lock (buffer)
                    {
                        foreach (KeyValuePair<string, Queue<string>> element in buffer)
                        {
                            // Every known file gets an entry even when its queue is empty, so its
                            // writer is still opened, flushed and size-checked on each tick.
                            localBuffer.Add(element.Key, new Queue<string>());
                            // The count is read before dequeuing because Count shrinks as items
                            // are removed.
                            bufferSize = element.Value.Count;
                            if (bufferSize > 0)
                                for (int i = 0; i < bufferSize; i++)
                                    localBuffer[element.Key].Enqueue(element.Value.Dequeue());
                        }

                    }
                    // work

                    foreach (KeyValuePair<string, Queue<string>> element in localBuffer)
                    {

                        StreamWriter sw = null;

                        // Writers are keyed by full path and buffer entries by bare name;
                        // GetFullPath gives the same string for a given name on each call.
                        if (streamWriters.ContainsKey(GetFullPath(element.Key)))
                        {
                            // Извлекаем объект
                            sw = streamWriters[GetFullPath(element.Key)];
                        }
                        else
                        {
                            sw = new StreamWriter(GetFullPath(element.Key), true);
                            streamWriters.Add(GetFullPath(element.Key), sw);
                        }

                        int numOfElements = element.Value.Count;
                        for (int i = 0; i < numOfElements; i++){
                            // The extra NewLine leaves a blank line after every message.
                            sw.WriteLine(element.Value.Dequeue() + Environment.NewLine);
                        }
                        // Записали в поток, но еще ничего не записалось в файл, для этого нужен flush
                        sw.Flush();
                

                        // Next(0, 100) returns 0 to 99, so matching a single value gives each file
                        // about a one-in-a-hundred chance per tick to be size-checked.
                        int decision = randomizer.Next(0, 100);
                        if (decision == 42)
                        {
                            // The writer is closed first so that FileInfo sees the full length and
                            // CleanUpFile can delete and replace the file.
                            sw.Close();
                            streamWriters.Remove(GetFullPath(element.Key));

                            FileInfo fi = new FileInfo(GetFullPath(element.Key));

                            // Only files over 15,000,000 bytes are trimmed; smaller ones are only
                            // reopened.
                            if (fi.Length > 15000000 /*15Mb*/)
                            {
                                CleanUpFile(DebugBase.maxNumOfLinesInFile, element.Key);
                            }

                            sw = new StreamWriter(GetFullPath(element.Key), true);
                            streamWriters.Add(GetFullPath(element.Key), sw);

                            cleanFilesCounters[element.Key] = 0;
                        }

                    }
                    // Clear the localBuffer (outgoing event interruption is coming)
                    localBuffer.Clear();
                }
                finally
                {
                    // Reset even when writing throws; otherwise every later tick would be skipped.
                    flushWorking = false;
                }
            }
        }

        
        /// <summary>
        /// Returns the folder path plus the bare name. The first ten calls rebuild the path and
        /// create the directory if it is missing; later calls reuse pathCached.
        /// </summary>
        protected string GetFullPath(string _fileName)
        {
            string path = "";
            if (getFullPathMethodCounter < 10)
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MonSELLERO") + Path.DirectorySeparatorChar;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                pathCached = path;
            }
            else
            {
                path = pathCached;
            }

            // Trace: a call that finds 10001 uses the cache, then sets the counter to 8 and
            // increments it to 9. The next call rebuilds the path and raises the counter to 10.
            // The folder is therefore rechecked about every 10000 calls, and the counter never
            // overflows.
            if (getFullPathMethodCounter > 10000)
            {
                getFullPathMethodCounter = 8;
            }
            getFullPathMethodCounter++;

            return path + _fileName;
        }
       
        #region old debugging functions


        /// <summary>
        /// Whichever instance's timer handler runs next writes this message, since the queues are
        /// static.
        /// </summary>
        protected void WriteTextToBuffer(string fileName, string message)
        {
            lock (buffer)
            {
                if (!buffer.ContainsKey(fileName))
                {
                    buffer.Add(fileName, new Queue<string>());
                }

                buffer[fileName].Enqueue(DateTime.Now.ToString() + ": " + message);
            }
        }


        /// <summary>
        /// This method appends a message to the text file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="message"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void WriteTextToFile(string fileName, string message, bool isError)
        {
            // Error messages are written even during a trim; other messages are dropped then, not
            // queued.
            if (isError || !cleaningFile) {
                try
                {
                    // Opened, appended and closed on each call; any failure is swallowed and the
                    // message is lost.
                    System.IO.FileStream f = new System.IO.FileStream(GetFullPath(fileName), System.IO.FileMode.Append, System.IO.FileAccess.Write);
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(
                        DateTime.Now.ToString() + ": " + message + Environment.NewLine + Environment.NewLine
                    );
                    f.Write(bytes, 0, bytes.Length);
                    f.Close();
                }
                catch { }
                    
                // increments cleanup file counter
                cleanUpCounter++;
                // Because the counter is shared, the check falls on whichever file receives the
                // 10000th, 20000th and later calls.
                if (cleanUpCounter % 10000 == 0)
                {
                    CleanUpFile(maxNumOfLinesInFile, fileName);
                }
            }
        }

        /// <summary>
        /// Очистка лог-файла до определенного кол-ва строк
        /// </summary>
        /// <param name="?"></param>
        protected void CleanUpFile(int _numOfLinesToLeave, string _fileName)
        {
            // Set before reading starts; the finally clears it on every exit path.
            cleaningFile = true;
            try
            {
                bool success = false;
            
                string tempFileName = _fileName + ".temp";
                System.IO.StreamReader r = null;
                try
                {
                    // If the log cannot be opened, success stays false and nothing changes.
                    r = new StreamReader(GetFullPath(_fileName), Encoding.GetEncoding(1251));
                    success = true;
                }
                catch { }

                if (success)
                {
                    string str;

                    int logNumOfLines = 0;

                    // The first pass only counts non-empty lines against the limit.
                    while ((str = r.ReadLine()) != null)
                    {
                        if (str != "")
                        {
                            logNumOfLines++;
                        }
                    }

                    if (logNumOfLines > _numOfLinesToLeave)
                    {
                        r.Close();
                        r = new StreamReader(GetFullPath(_fileName), Encoding.GetEncoding(1251));

                        StreamWriter w = null;

                        success = false;
                        try
                        {
                            // The temp file is overwritten; if it cannot be created, the log is
                            // left untouched.
                            w = new StreamWriter(GetFullPath(tempFileName), false, Encoding.GetEncoding(1251));
                            success = true;

                        }
                        catch { }

                        if (success)
                        {
                            int current = 0;

                            while ((str = r.ReadLine()) != null)
                            {
                                if (str != "")
                                {
                                    current++;
                                }

                                // Example: with 150005 non-empty lines and a limit of 150000,
                                // copying starts when current reaches 6, so the last 150000
                                // non-empty lines and the blank lines between them are kept.
                                if (logNumOfLines - current < _numOfLinesToLeave)
                                {
                                    try
                                    {
                                        // A failed write leaves the loop, and control goes on to
                                        // the steps below.
                                        w.WriteLine(str);
                                    }
                                    catch { break; }

                                    if (current % 100 == 0 /*number must be the same as in the "if" case*/)
                                    {
                                        w.Flush();
                                    }
                                }
                            }

                            w.WriteLine("[" + DateTime.Now.ToString() + "] Log file cleaned up.");

                            r.Close();
                            w.Close();

                            // The original is deleted first because File.Move does not overwrite
                            // an existing target.
                            File.Delete(GetFullPath(_fileName));
                            File.Move(GetFullPath(tempFileName), GetFullPath(_fileName));
                        }
                    }

                    // After a trim the reader is already closed, and closing it again has no
                    // effect.
                    r.Close();
                }
            }
            finally
            {
                cleaningFile = false;
            }
        }




        #endregion

        

      

        /// <summary>
        /// Add's a string to error log
        /// </summary>
        /// <param name="message">enters message to errorLog</param>
        public virtual void AddMessage(string message)
        {
        }


        /// <summary>
        /// The base logging entry points do nothing; derived classes override the ones they use.
        /// </summary>
        public virtual void AddException(Exception ee)
        {
        }

        public virtual void AddException(string message)
        {
        }

        public virtual void AddSQLException(Exception ee, string query)
        {
        }

        public virtual void AddGlobalException(string message)
        {
        }

        protected const bool writeInFiles = true;

        protected const bool globalEnabled = true;


    
    }
}
