/*
 * Drives a log writer through buffered writes, flush ticks and trimming, each test pointing
 * XDG_CONFIG_HOME at a fresh temporary folder and expecting the files in its MonSELLERO subfolder.
 * Ticks are called by hand rather than left to the timer.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SELLERO.Tests
{
    public class LogTests
    {
        static string UseNewConfigFolder()
        {
            string config = Directory.CreateTempSubdirectory("sellero-config").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            return Path.Combine(config, "MonSELLERO");
        }

        [Fact]
        public void BufferedLinesAreFlushedIntoMonSelleroFolder()
        {
            string folder = UseNewConfigFolder();
            TestLog log = new TestLog();

            log.AddMessage("unit 7 connected");
            log.AddException("unit 7 lost");
            // Lines stay buffered until a tick, so nothing is on disk yet.
            Assert.False(File.Exists(Path.Combine(folder, "log_server.txt")));
            log.flushTimer_Elapsed(null, null);

            Assert.Contains(": unit 7 connected", File.ReadAllText(Path.Combine(folder, "log_server.txt")));
            Assert.Contains(": unit 7 lost", File.ReadAllText(Path.Combine(folder, "errors_server.txt")));
        }

        [Fact]
        public void TickThatCannotOpenItsFileDoesNotStopLaterTicks()
        {
            string folder = UseNewConfigFolder();
            TestLog log = new TestLog();
            // A folder with the log file's name makes the tick fail to open it; once the folder is
            // gone, a later tick is expected to write the newly added line.
            Directory.CreateDirectory(Path.Combine(folder, "log_server.txt"));
            log.AddMessage("unit 7 waiting");
            Assert.ThrowsAny<Exception>(() => log.flushTimer_Elapsed(null, null));

            Directory.Delete(Path.Combine(folder, "log_server.txt"));
            log.AddMessage("unit 7 connected");
            log.flushTimer_Elapsed(null, null);

            Assert.Contains(": unit 7 connected", File.ReadAllText(Path.Combine(folder, "log_server.txt")));
        }

        [Fact]
        public void CleanUpFileKeepsLastEntries()
        {
            string folder = UseNewConfigFolder();
            TestLog log = new TestLog();
            for (int i = 1; i <= 10; i++)
                log.WriteDirect("direct.txt", "entry " + i);

            // Ten entries trimmed to three keep entries 8 to 10 and gain a cleanup line, four
            // lines in all, with no temporary file left behind.
            log.CleanUp(3, "direct.txt");

            string[] lines = File.ReadAllLines(Path.Combine(folder, "direct.txt")).Where(l => l != "").ToArray();
            Assert.Equal(4, lines.Length);
            Assert.EndsWith(": entry 8", lines[0]);
            Assert.EndsWith(": entry 10", lines[2]);
            Assert.EndsWith("] Log file cleaned up.", lines[3]);
            Assert.False(File.Exists(Path.Combine(folder, "direct.txt.temp")));

            // A file within the limit is left as it is.
            log.CleanUp(4, "direct.txt");
            Assert.Equal(lines, File.ReadAllLines(Path.Combine(folder, "direct.txt")).Where(l => l != "").ToArray());
        }
    }
}
