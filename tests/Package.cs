using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Runs the built programs as their users do: from the package folder, with stubs/ on PATH and
    /// MONO_IOMAP=all, as the current user or as another one.
    /// </summary>
    internal static class Package
    {
        public const string Checker = "Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker.exe";
        public const string Launcher = "Local Server Launcher.exe";
        public const string OtherUser = "backendtest";

        public static readonly string Folder;

        static Package()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Backend.slnx")))
            {
                root = root.Parent;
            }

            Folder = Path.Combine(root.FullName, "bin");
            // The helper called from the tests runs netstat.exe as the programs do.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            Process.Start("sh", $"-c \"id -u {OtherUser} || useradd {OtherUser}\"").WaitForExit();
        }

        /// <summary>
        /// Starts a program in the package folder; setpriv runs it as another user in the same
        /// process, so the id is the program's own.
        /// </summary>
        public static Process Start(string user, string file, params string[] args)
        {
            var arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
            var startInfo = user == null
                ? new ProcessStartInfo(file, arguments)
                : new ProcessStartInfo("setpriv", $"--reuid={user} --regid={user} --init-groups {file} {arguments}");
            startInfo.WorkingDirectory = Folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Runs the checker to its end and gives what it wrote to stdout.
        /// </summary>
        public static string Check(params string[] args)
        {
            using (var process = Start(null, "mono", new[] { Checker }.Concat(args).ToArray()))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs the launcher to its end without reading its output, which the bridge it starts
        /// keeps open.
        /// </summary>
        public static int Launch(params string[] args)
        {
            using (var process = Start(null, "mono", new[] { Launcher }.Concat(args).ToArray()))
            {
                Assert.True(process.WaitForExit(60000), "the launcher did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The local server connections of running bridges, by process, from the netstat table.
        /// </summary>
        public static ILookup<int, IActiveConnectionData> Bridges()
        {
            return ConnectionHelper.RetrieveLocalServers(false, ConnectionType.All, false).Where(s => s.ProcessId != 0).ToLookup(s => s.ProcessId);
        }

        /// <summary>
        /// Waits until a condition on the running bridges holds.
        /// </summary>
        public static ILookup<int, IActiveConnectionData> WaitForBridges(Func<ILookup<int, IActiveConnectionData>, bool> condition)
        {
            for (var i = 0; i < 100; i++)
            {
                var bridges = Bridges();
                if (condition(bridges))
                {
                    return bridges;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("the bridges did not come to the expected state");
        }

        /// <summary>
        /// Starts the bridge in the package folder as a user and gives its WaSeco port once it
        /// listens.
        /// </summary>
        public static int StartBridge(string user, IList<Process> started)
        {
            var bridge = Start(user, "node", "multiserver.js");
            started.Add(bridge);
            return WaitForBridges(b => b[bridge.Id].Count() >= 2)[bridge.Id].First(s => s.IsWaSecoPort).LocalAddressPort;
        }

        /// <summary>
        /// Connects a client to a port as a user and gives the client's own port.
        /// </summary>
        public static int StartClient(string user, int port, IList<Process> started)
        {
            var client = Start(user, "node", "-e", $"const s = require('net').connect({port}, 'localhost', () => console.log(s.localPort)); setInterval(() => {{}}, 1000)");
            started.Add(client);
            return int.Parse(client.StandardOutput.ReadLine());
        }

        public static void Kill(IEnumerable<Process> started)
        {
            foreach (var process in started)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // Already ended.
                }
            }
        }
    }
}
