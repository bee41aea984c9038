/*
 * Stops running bridge server processes and starts a new one through node. StopLocalServer asks
 * ConnectionHelper for local server connections and kills each distinct process id with taskkill.
 * If any were found, it waits two seconds and repeats the pass elevated. The count from the first
 * pass is kept in a field, so that LaunchLocalServer, called afterwards on the same instance, can
 * report "started" or "restarted". ExecuteCommand starts each command hidden and does not wait for
 * it to finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;

namespace LocalServerLauncher
{
    internal class ProcessService
    {
        /// <summary>
        /// Assigned only by StopLocalServer; it stays 0 if that method was not called first or
        /// threw before assigning, which makes the launch message say "started".
        /// </summary>
        private int _countLocalServerInstances;

        public void StopLocalServer(bool onlyCurrentUserInstance)
        {
            try
            {
                _countLocalServerInstances = StopLocalServerInstances(onlyCurrentUserInstance, false);

                if (_countLocalServerInstances > 0)
                {
                    // The second pass looks up servers again and kills any that survived, this
                    // time with elevation; it is skipped when the first pass found none.
                    Thread.Sleep(2000);
                    StopLocalServerInstances(onlyCurrentUserInstance, true);
                }
            }
            catch (Exception e)
            {
                MessageService.DisplayError(e.Message);             
            }
        }

        public void LaunchLocalServer()
        {
            try
            {
                string path = Path.GetDirectoryName(Application.ExecutablePath);
                if (path != null)
                {
                    // Makes the relative multiserver.js check below resolve against the
                    // executable's folder.
                    Directory.SetCurrentDirectory(path);
                }

                if (File.Exists("./multiserver.js"))
                {
                    MessageService.LogInfo("Launching SmartScripting Bridge");
                    
                    // The process is not awaited, so reaching the success message only means node
                    // was started, not that the script is running.
                    ExecuteCommand("node", "multiserver.js", false);

                    string message = _countLocalServerInstances <= 0 ? "Service started successfully" : "Service restarted successfully";
                    MessageService.DisplayInfo(message);
                }
                else
                {
                    MessageService.DisplayError("Service cannot be started, see log files.");
                    MessageService.LogError("The Contoso SmartScripting Bridge script was not found");
                }
            }
            catch (Exception e)
            {
                MessageService.DisplayError("Service cannot be started, see log files.");
                MessageService.LogError(e.Message);
            }
        }

        private int StopLocalServerInstances(bool onlyCurrentUserInstance, bool asAdmin)
        {
            IEnumerable<IActiveConnectionData> connections = ConnectionHelper.RetrieveLocalServers(onlyCurrentUserInstance);
            // Several connections can share one process, so ids are deduplicated; for example, ids
            // 10, 10 and 12 give two taskkill calls and a count of 2.
            List<int> processIds = connections.Select(s => s.ProcessId).Distinct().ToList();

            foreach (int processId in processIds)
            {
                string messageEnd = asAdmin ? " as administrator " : " ";
                MessageService.LogInfo($"Stop SmartScripting Bridge instance{messageEnd}with process id: {processId}");
                ExecuteCommand("taskkill", "/F /PID " + processId, asAdmin);
            }

            return processIds.Count;
        }

        private void ExecuteCommand(string commandName, string options, bool asAdmin)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                // Resets the working directory before every command, so the relative script name
                // given to node resolves against the application base folder.
                Directory.SetCurrentDirectory(path);

                using (Process process = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = commandName,
                        Arguments = options
                    };

                    //Only Kill command has to be ran as administrator
                    if (asAdmin)
                    {
                        // The runas verb requests elevation, which can show a consent prompt.
                        startInfo.Verb = "runas";
                    }

                    process.StartInfo = startInfo;

                    bool started = process.Start();
                    if (!started)
                    {
                        // Failures that throw are caught below instead, and logged as errors.
                        MessageService.LogInfo($"Command could not be launched. Command name: {commandName}, Options: {options}, As admin: {asAdmin}");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failed taskkill or node start does not reach the
                // caller; LaunchLocalServer still reports success.
                MessageService.LogError(e.Message);
            }
        }
    }
}
