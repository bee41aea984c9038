/*
 * Builds a machine state for the service inspector to check: uninstall entries for Node.js and the
 * bridge, one complete and one incomplete script key, and a running bridge. It then creates
 * TestService from the package folder and compares the descriptions of the passed and failed
 * checks. The finally block restores the working directory, kills the bridge and deletes every key
 * it made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Model;
using Xunit;

namespace Backend.Tests
{
    public class ServiceInspectorTests
    {
        /// <summary>
        /// Both paths end with a backslash so that a subkey name can simply be appended.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Scripts = @"SOFTWARE\Syrotec\SmartScript\";

        /// <summary>
        /// Closing the key writes it out to Mono's registry, where the inspector's own reads find it.
        /// </summary>
        private static void SetValue(string key, string name, string value)
        {
            using (var registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }

        [Fact]
        public void Run_tests_gives_the_failed_and_passed_lines()
        {
            var started = new List<Process>();
            var workingDirectory = Environment.CurrentDirectory;
            SetValue(Uninstall + "BackendTestNode", "DisplayName", "Node.js");
            SetValue(Uninstall + "BackendTestBridge", "DisplayName", "Contoso SmartScripting Bridge");
            SetValue(Scripts + "BackendTestGood", "Path", @"C:\Scripts\good");
            SetValue(Scripts + "BackendTestGood", "Version", "1.0");
            // BackendTestBad has a Path but no Version, which is what puts it, and only it, on the
            // invalid-script line.
            SetValue(Scripts + "BackendTestBad", "Path", @"C:\Scripts\bad");
            try
            {
                var port = Package.StartBridge(null, started);
                // The inspector looks for its files relative to the current directory, so the
                // package folder must be current before TestService is created; the log4js file is
                // expected to be missing there.
                Environment.CurrentDirectory = Package.Folder;

                // Opening the inspector runs the tests in the background; Mono's registry is not
                // safe for a second run at the same time.
                var service = new TestService();
                // TestElements stays null until the background run has finished; SpinUntil polls
                // it for up to 60 seconds.
                Assert.True(SpinWait.SpinUntil(() => service.TestElements != null, 60000));
                var passed = service.TestElements.Where(t => t.Status).Select(t => t.Description).ToList();
                // Failed descriptions are lowercased so that matching the script key names does
                // not depend on their case.
                var failed = service.TestElements.Where(t => !t.Status).Select(t => t.Description.ToLower()).ToList();

                Assert.Contains("Node.js is installed and running", passed);
                Assert.Contains("SmartScripting Bridge is installed and running", passed);
                Assert.Contains(passed, p => p.StartsWith("SmartScripting Bridge running instance(s): "));
                Assert.Contains(passed, p => p.StartsWith("SmartScripting Bridge for " + (Environment.MachineName + "\\" + Environment.UserName).ToLower()) && p.Contains(port.ToString()));
                Assert.Contains("Log4net configuration file is into the package folder", passed);
                Assert.Contains("Local Server script file is into the package folder", passed);
                Assert.Contains("log4js configuration file is not into the package folder", failed);
                Assert.Contains(passed, p => p.StartsWith("Script installed into the registry well configurated:") && p.ToLower().Contains("backendtestgood"));
                Assert.Contains(failed, f => f.StartsWith("script installed into the registry invalid:") && f.Contains("backendtestbad") && !f.Contains("backendtestgood"));
            }
            finally
            {
                // The working directory is process-wide, so it is restored first; with parallel
                // tests disabled no other test sees the change while this one runs.
                Environment.CurrentDirectory = workingDirectory;
                Package.Kill(started);
                foreach (var key in new[] { Uninstall + "BackendTestNode", Uninstall + "BackendTestBridge", Scripts + "BackendTestGood", Scripts + "BackendTestBad" })
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key);
                }
            }
        }
    }
}
