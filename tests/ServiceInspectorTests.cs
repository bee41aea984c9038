using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Model;
using Xunit;

namespace Backend.Tests
{
    public class ServiceInspectorTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Scripts = @"SOFTWARE\Syrotec\SmartScript\";

        [Fact]
        public void Run_tests_gives_the_failed_and_passed_lines()
        {
            var started = new List<Process>();
            var workingDirectory = Environment.CurrentDirectory;
            Registry.LocalMachine.CreateSubKey(Uninstall + "BackendTestNode").SetValue("DisplayName", "Node.js");
            Registry.LocalMachine.CreateSubKey(Uninstall + "BackendTestBridge").SetValue("DisplayName", "Contoso SmartScripting Bridge");
            var good = Registry.LocalMachine.CreateSubKey(Scripts + "BackendTestGood");
            good.SetValue("Path", @"C:\Scripts\good");
            good.SetValue("Version", "1.0");
            Registry.LocalMachine.CreateSubKey(Scripts + "BackendTestBad").SetValue("Path", @"C:\Scripts\bad");
            try
            {
                var port = Package.StartBridge(null, started);
                Environment.CurrentDirectory = Package.Folder;

                var service = new TestService();
                service.RunTests();
                var passed = service.TestElements.Where(t => t.Status).Select(t => t.Description).ToList();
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
