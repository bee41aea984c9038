/*
 * Runs the launcher with -silent and watches the bridges through Package.Bridges: one bridge after
 * the first run, one with a new process id after the second, none after -stopall. The finally
 * block kills any bridge still listed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class LocalServerLauncherTests
    {
        [Fact]
        public void Silent_starts_a_bridge_restarts_it_and_stopall_stops_it()
        {
            var log = Path.Combine(Package.Folder, ".SyrotecSmartScripting", "smartscriptinglauncher.log");
            try
            {
                Assert.Equal(0, Package.Launch("-silent"));
                var first = Package.WaitForBridges(b => b.Count == 1).Single().Key;

                // Taking the log's length before the second launch lets ReadFrom look only at what
                // the restart wrote.
                var logLength = new FileInfo(log).Length;
                Assert.Equal(0, Package.Launch("-silent"));
                // Requiring a process id other than first shows the bridge was replaced, not kept
                // running.
                var second = Package.WaitForBridges(b => b.Count == 1 && !b.Contains(first)).Single().Key;
                Assert.Contains("Service restarted successfully", ReadFrom(log, logLength));

                Assert.Equal(0, Package.Launch("-silent", "-stopall"));
                Package.WaitForBridges(b => b.Count == 0);
            }
            finally
            {
                Package.Kill(Package.Bridges().Select(b => Process.GetProcessById(b.Key)));
            }
        }

        /// <summary>
        /// FileShare.ReadWrite allows opening the log while another process still has it open for
        /// writing; seeking to offset skips everything written before.
        /// </summary>
        private static string ReadFrom(string path, long offset)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
