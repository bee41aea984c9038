namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    using System.Diagnostics;
    using System.Management;
    using log4net;
    using System.Text;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Utility class
    /// </summary>
    internal class Utility
    {
        /// <summary>
        /// Define a instance of class <see cref="ILog"/> 
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Utility));

        /// <summary>
        /// Define a dictionary to stores previous results about process owners. Invoke the RetrieveProcessOwner function will avoid recalculate process owner per process id
        /// </summary>
        private static readonly IDictionary<int, string> ProcessOwners = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Defines the dictionary locker
        /// </summary>
        private static readonly object _processOwnersLock = new object();

        /// <summary>
        /// Defines an array with local address formats
        /// </summary>
        private static readonly string[] LocalAddressFormats = { "0.0.0.0", "127.0.0.1", "[::]", "[::1]" };
        #region Public methods

        /// <summary>
        /// Retrieve the current process owner
        /// </summary>
        /// <returns>the process owner</returns>
        public static string GetProcessOwner()
        {
            var currentProcessId = Process.GetCurrentProcess().Id;
            return GetProcessOwner(currentProcessId);
        }

        /// <summary>
        /// Retrieves the process owner obtained by process id.
        /// </summary>
        /// <param name="processId">specifies the process id</param>
        /// <returns>the process owner</returns>
        public static string GetProcessOwner(int processId)
        {
            // This check runs outside the lock, so two threads may both run the query;
            // AddProcessOwner keeps only the first result.
            if (!ProcessOwners.ContainsKey(processId))
            {
                var processOwner = RetrieveProcessOwner(processId);

                // Empty results are not cached, so a failed lookup is tried again on the next call.
                if (string.IsNullOrEmpty(processOwner)) return processOwner;
                AddProcessOwner(processId, processOwner);
            }

            return ProcessOwners[processId];
        }

        /// <summary>
        /// Add the process owner with process id as key
        /// </summary>
        /// <param name="processId">the active connection</param>
        /// <param name="processOwner">the process owner</param>
        private static void AddProcessOwner(int processId, string processOwner)
        {
            lock (_processOwnersLock)
            {
                if (!ProcessOwners.ContainsKey(processId))
                {
                    ProcessOwners.Add(processId, processOwner);
                }
            }
        }

        /// <summary>
        /// Retrieve a process owner extracted from active connections to call the local servers and ask them the processId
        /// </summary>
        /// <param name="activeConnections">the list of all active connections</param>
        /// <param name="processId">the process id</param>
        /// <returns>the process owner if has been foud, string.Empty otherwise</returns>
        public static string GetProcessOwnerFromServers(IEnumerable<IActiveConnectionData> activeConnections, int processId)
        {
            log.DebugFormat("START GetProcessOwnerFromServers function: retrieve process owner with process id {0} from {1} active connections", processId, activeConnections.Count());

            var processOwnerFound = string.Empty;

            // Only local server connections on the SecoWa ports are asked, and each port only
            // once.
            var localAddressPortsFound = activeConnections.Where(c => c.IsLocalServer && c.IsSecoWaPort).Select(s => s.LocalAddressPort).Distinct();

            // Ports are tried in alternating lowest and highest order, for example 5, 6, 7, 8, 9
            // becomes 5, 9, 6, 8, 7.
            var localAddressPorts = OrderRangeByExternal(localAddressPortsFound);

            log.DebugFormat("Local server address ports to be called: {0}", FormatIntoString(localAddressPorts));
            
            // Calls run in parallel; Stop prevents new iterations, but calls already running
            // finish, and any of them may overwrite the result.
            Parallel.ForEach(localAddressPorts, (port, loopState) =>
            {
                var processOwner = LocalServerServiceInspector.RetrieveProcessOwnerFromLocalServer("localhost:" + port, processId);
                if (!string.IsNullOrEmpty(processOwner))
                {
                    processOwnerFound = processOwner;
                    loopState.Stop();
                }
            });

            log.DebugFormat("END GetProcessOwnerFromServers function: process owner is {0}", processOwnerFound);

            return processOwnerFound;
        }

        /// <summary>
        /// Method that ordered input List
        /// </summary>
        /// <param name="inputList">The input List</param>
        /// <returns>The ordered list</returns>
        private static IEnumerable<int> OrderRangeByExternal(IEnumerable<int> inputList)
        {
            var result = new List<int>();

            var list = inputList.OrderBy(s => s).ToList();

            // Returning early keeps the loop below from reading an empty list.
            if (!list.Any())
            {
                return result;
            }

            var takeLowest = true;

            do
            {
                if (takeLowest)
                {
                    result.Add(list.First());
                    list.RemoveAt(0);
                }
                else
                {
                    result.Add(list.Last());
                    list.RemoveAt(list.Count() - 1);
                }
                takeLowest = !takeLowest;
            }

            while (result.Count != inputList.Count());

            return result;
        }

        /// <summary>
        /// Method responsible to format integer values into a string format
        /// </summary>
        /// <param name="values">the integer list</param>
        /// <returns>a formatted string</returns>
        private static string FormatIntoString(IEnumerable<int> values)
        {
            string result = string.Empty;

            if (values.Any())
            {
                var resultBuilder = new StringBuilder();
                values.ToList().ForEach(s => resultBuilder.Append(s + ", "));
                result = resultBuilder.ToString();
                // Removes the trailing ", " left after the last value.
                result = result.Remove(result.Length - 2);
            }

            return result;
        }

        /// <summary>
        /// Retrieve the current process owner from a connected local server.
        /// </summary>
        /// <param name="localAddressPort">the local server address port</param>
        /// <param name="serverIsAlive">out parameter that indicates if the server is alive</param>
        /// <returns>the process owner</returns>
        public static string GetProcessOwnerFromServer(int localAddressPort, out bool serverIsAlive)
        {
            var currentProcessId = Process.GetCurrentProcess().Id;
            return GetProcessOwnerFromServer(currentProcessId, localAddressPort, out serverIsAlive);
        }

        /// <summary>
        /// Retrieve the current process owner from a connected local server.
        /// </summary>
        /// <param name="processId">the current process id</param>
        /// <param name="localAddressPort">the local server address port</param>
        /// <param name="serverIsAlive">out parameter that indicates if the server is alive</param>
        /// <returns>the process owner</returns>
        public static string GetProcessOwnerFromServer(int processId, int localAddressPort, out bool serverIsAlive)
        {
            // A cached owner is returned, but the server is still asked whether it is alive.
            if (ProcessOwners.ContainsKey(processId))
            {
                serverIsAlive = LocalServerServiceInspector.CheckLocalServerIsAlive("localhost:" + localAddressPort);
                return ProcessOwners[processId];
            }

            string processOwner;
            serverIsAlive = LocalServerServiceInspector.CheckLocalServerIsAlive("localhost:" + localAddressPort, out processOwner);

            // If the local server not returns the process owner then use the local function to calculate it
            if (serverIsAlive)
            {
                if (string.IsNullOrEmpty(processOwner))
                {
                    // The fallback computes the owner locally through the management query.
                    processOwner = GetProcessOwner(processId);
                }

                if (!string.IsNullOrEmpty(processOwner))
                {
                    AddProcessOwner(processId, processOwner);
                }
            }

            return processOwner;
        }

        /// <summary>
        /// Retrieve the process owner for a specific process id
        /// </summary>
        /// <param name="processId">the provess id</param>
        /// <returns>the process owner if exist</returns>
        private static string RetrieveProcessOwner(int processId)
        {
            var processOwner = string.Empty;

            // The id is an int, so building the query by concatenation cannot inject text.
            var finalQuery = "Select * From Win32_Process Where ProcessID = " + processId;
            using (var searcher = new ManagementObjectSearcher(finalQuery))
            using (var processList = searcher.Get())
            {
                foreach (ManagementObject process in processList)
                {
                    using (process)
                    {
                        var oArgs = new object[] { string.Empty, string.Empty };
                        // GetOwner fills the argument array with the user name at index 0 and the domain
                        // at index 1; a return of 0 means success.
                        var returnVal = process.InvokeMethod("GetOwner", oArgs);
                        int value;
                        if (returnVal != null && !string.IsNullOrEmpty(returnVal.ToString()) && int.TryParse(returnVal.ToString(), out value) && value == 0)
                        {
                            processOwner = oArgs[1] + "\\" + oArgs[0];
                            break;
                        }
                    }
                }
            }

            // encrypt the process owner
            if (!string.IsNullOrEmpty(processOwner))
            {
                // Lowercasing before encryption makes the same account give the same value
                // whatever the casing.
                processOwner = EncryptionHelper.Encrypt(processOwner.ToLower());
            }

            return processOwner;
        }
        #endregion
                /// <summary>
        /// Method responsible to calculate if the specified address is on local machine
        /// </summary>
        /// <param name="address">The specified address without protocol</param>
        /// <returns>True if the specified address is on local machine, false otherwise</returns>
        public static bool IsLocalAddress(string address)
        {
            // This is a substring test, so an address such as "10.127.0.0.1" also counts as local;
            // a null address throws.
            return LocalAddressFormats.Any(localAddressFormat => address.Contains(localAddressFormat));
        }

        #region Public methods

        /// <summary>
        /// Get the host name and port number extracted from specified address
        /// </summary>
        /// <param name="address">the specified address</param>
        /// <param name="host">out parameter of address host</param>
        /// <param name="portNumber">out paramete of address port number</param>
        /// <returns>True if host and port number have been succesfully extracted from provided address</returns>
        public static bool GetDataFromAddress(string address, out string host, out int portNumber)
        {
            host = string.Empty;
            portNumber = 0;

            try
            {
                // The http scheme is added only to allow parsing; without an explicit port the
                // port becomes 80.
                var url = new Uri("http://" + address);
                host = url.DnsSafeHost;
                portNumber = url.Port;
                return true;
            }
            catch (Exception ex)
            {
                log.Error("GetDataFromAddress: error to extract data from address " + address + " - Error message: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get the active connection
        /// </summary>
        /// <returns>list of network active connection</returns>
        public static string GetNetworkConnections()
        {
            using (var pProcess = new Process())
            {
                var psi = new ProcessStartInfo
                {
                    Arguments = "-a -n -o",
                    FileName = "netstat.exe",
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                pProcess.StartInfo = psi;
                pProcess.Start();

                var sbOutput = new StringBuilder();
                // Standard output is read fully before standard error, so a large error output
                // could fill its buffer and block the child process.
                using (var readerOutput = pProcess.StandardOutput)
                {
                    sbOutput.Append(readerOutput.ReadToEnd());
                }

                using (var readerError = pProcess.StandardError)
                {
                    sbOutput.Append(readerError.ReadToEnd());
                }

                pProcess.WaitForExit();

                // A nonzero exit code discards all output, including the error text.
                if (pProcess.ExitCode != 0)
                {
                    return string.Empty;
                }

                return sbOutput.ToString();
            }
        }
        #endregion
    }
}
