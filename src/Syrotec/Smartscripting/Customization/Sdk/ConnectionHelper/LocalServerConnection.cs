/*
 * Finds server-related TCP connections by parsing a connection-table text, one row per line, into
 * ActiveConnectionData. Each operation has an overload that fetches the table from
 * Utility.GetNetworkConnections and one that takes the text directly, so parsing can be driven
 * with prepared input. Server queries keep rows whose ports fall in the configured ranges and then
 * resolve owners per process. RetrieveLocalServers builds on RetrieveLocalServerConnections, while
 * RetrieveConnections filters by port or PID in parallel. All range checks read
 * ConfigurationManager.ServerConfiguration on each call.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;

#endregion Using Directives

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    /// <summary>
    /// This class retrieves the 'SmartScripting Local Server' connections.
    /// </summary>
    /// <remarks>
    /// Local Servers are windows processes which accepts connections coming from other processes on IPs and ports range as defined
    /// in the configuration file
    /// </remarks>
    public class LocalServerConnection
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(typeof (LocalServerConnection));

        #region Public Methods

        internal static IEnumerable<IActiveConnectionData> RetrieveLocalServerConnections(ConnectionType connectionType, bool checkServerIsAlive)
        {
            var networkConnectionsInfo = Utility.GetNetworkConnections();
            return RetrieveLocalServerConnections(networkConnectionsInfo, connectionType, checkServerIsAlive);
        }

        internal static IEnumerable<IActiveConnectionData> RetrieveLocalServerConnections(string networkConnectionsInfo, ConnectionType connectionType, bool checkServerIsAlive)
        {
            log.Debug("START RetrieveLocalServerConnections function");

            IList<ActiveConnectionData> activeConnectionsData = new List<ActiveConnectionData>();
            // Rows are split on CRLF only, so a text with bare LF line endings is not split into
            // rows.
            string[] rows = networkConnectionsInfo.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var row in rows)
            {
                var networkConnectionInfo = System.Text.RegularExpressions.Regex.Split(row, @"\s+");
                if (networkConnectionInfo.Length > 4 && string.Equals(networkConnectionInfo[1], "TCP", StringComparison.InvariantCultureIgnoreCase))
                {
                    var activeConnectionData = GetLocalServerConnectionData(networkConnectionInfo, connectionType);
                    if (activeConnectionData != null) activeConnectionsData.Add(activeConnectionData);
                }
            }

            // Must run after parsing completes, because it copies each owner onto every collected
            // entry of the same process.
            RetrieveProcessOwnersForLocalServers(activeConnectionsData, checkServerIsAlive);

            log.DebugFormat("END RetrieveLocalServerConnections function: activeConnections total is {0}, local server total is {1}", activeConnectionsData.Count, activeConnectionsData.Count(s => s.IsLocalServer));
            // OrderBy is deferred but runs over the already filled list, so enumerating again
            // re-sorts without re-parsing.
            return activeConnectionsData.OrderBy(s => s.LocalAddressPort);
        }


        internal static IEnumerable<IActiveConnectionData> RetrieveConnections(ConnectionData data, int filterValue)
        {
            var networkConnectionsInfo = Utility.GetNetworkConnections();
            return RetrieveConnections(networkConnectionsInfo, data, filterValue);
        }

        internal static IEnumerable<IActiveConnectionData> RetrieveConnections(string networkConnectionsInfo, ConnectionData data, int filterValue)
        {
            log.DebugFormat("START RetrieveConnections function filtered by {0} {1}", data, filterValue);
            log.DebugFormat("NETSTAT info");
            log.DebugFormat(networkConnectionsInfo);
            IList<IActiveConnectionData> activeConnections = new List<IActiveConnectionData>();
            // Rows are parsed in parallel, so every List.Add is taken under this lock and
            // insertion order varies between runs.
            object activeConnectionsLock = new object();
            string[] rows = networkConnectionsInfo.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Parallel.ForEach(rows, row =>
            {
                // SAMPLE:    TCP   127.0.0.1:20000      0.0.0.0:0              LISTENING       8680
                var networkConnectionInfo = System.Text.RegularExpressions.Regex.Split(row, @"\s+");
                // Same column layout as the sequential parser: addresses at indexes 2 and 3, PID
                // at index 5.
                if (networkConnectionInfo.Length <= 4 || !string.Equals(networkConnectionInfo[1], "TCP", StringComparison.InvariantCultureIgnoreCase)) return;

                IActiveConnectionData activeConnectionData = GetActiveConnectionData(networkConnectionInfo, data, filterValue);
                if (activeConnectionData == null) return;
                lock (activeConnectionsLock)
                {
                    activeConnections.Add(activeConnectionData);
                }
            });

            // Restores a port order after the parallel pass, though rows sharing a local port may
            // come out in any order. ToList gives callers a fixed snapshot.
            var result = activeConnections.OrderBy(s => s.LocalAddressPort).ToList();
            log.DebugFormat("END RetrieveConnections function filtered by {0} {1}: activeConnections total is {2}, local server total is {3}", data, filterValue, activeConnections.Count, activeConnections.Count(s => s.IsLocalServer));

            return result;
        }

        internal static IEnumerable<IActiveConnectionData> RetrieveLocalServers(bool onlyCurrentUser, ConnectionType connectionType, bool checkServerIsAlive)
        {
            var networkConnectionsInfo = Utility.GetNetworkConnections();
            return RetrieveLocalServers(networkConnectionsInfo, onlyCurrentUser, connectionType, checkServerIsAlive);
        }

        internal static IEnumerable<IActiveConnectionData> RetrieveLocalServers(string networkConnectionsInfo, bool onlyCurrentUser, ConnectionType connectionType, bool checkServerIsAlive)
        {
            log.DebugFormat("START RetrieveLocalServers function for current user: {0}", onlyCurrentUser);

            var activeConnections = new List<IActiveConnectionData>();
            var serverConnections = RetrieveLocalServerConnections(networkConnectionsInfo, connectionType, checkServerIsAlive);
            // Keeps only entries whose local port lies in a range. Utility.GetProcessOwner() is
            // called for each entry, and again every time this lazy query is enumerated.
            var activeConnectionsOwnedByCurrentUserOnly = serverConnections.Where(c => c.IsLocalServer && (!onlyCurrentUser || string.Equals(c.ProcessOwner, Utility.GetProcessOwner(), StringComparison.InvariantCultureIgnoreCase)));
            // Trace: process 8680 on ports 20000 and 21003 and process 9000 on port 20001 give ids
            // 8680, 9000, since Distinct keeps first occurrences. The loop then outputs
            // 8680:20000, 8680:21003, 9000:20001.
            var processIds = activeConnectionsOwnedByCurrentUserOnly.OrderBy(s => s.LocalAddressPort).Select(s => s.ProcessId).Distinct();
            foreach (var processId in processIds)
            {
                activeConnections.AddRange(activeConnectionsOwnedByCurrentUserOnly.Where(s => s.ProcessId.Equals(processId)).OrderBy(s => s.LocalAddressPort));
            }

            log.DebugFormat("END RetrieveLocalServers function for current user: {0}", onlyCurrentUser);
            return activeConnections;
        }

        private static ActiveConnectionData GetLocalServerConnectionData(string[] networkConnectionInfoLine, ConnectionType connectionType)
        {
            string localAddress = networkConnectionInfoLine[2];
            string foreignAddress = networkConnectionInfoLine[3];
            // int.Parse throws FormatException if the PID column is not numeric.
            int processId = int.Parse(networkConnectionInfoLine[5]);
            int localAddressPort;
            int foreignAddressPort;
            // The ports come back through the out parameters and drive all later range tests.
            if (!IsValidSmartScriptingConnection(localAddress, foreignAddress, out localAddressPort, out foreignAddressPort)) return null;

            bool isWaSecoPort = IsWaSecoPort(localAddressPort) || IsWaSecoPort(foreignAddressPort);
            bool isSecoWaPort = IsSecoWaPort(localAddressPort) || IsSecoWaPort(foreignAddressPort);

            // Each type drops connections that touch the opposite range, while All keeps both.
            // Example: local port 50123 with foreign port 20005 sets isWaSecoPort, so
            // FromSecoToWindowsApplication returns null. IsLocalServer stays false here because
            // only the local port counts.
            if (connectionType.Equals(ConnectionType.FromSecoToWindowsApplication))
            {
                if (isWaSecoPort) return null;
            }

            if (connectionType.Equals(ConnectionType.FromWindowsApplicationToSeco))
            {
                if (isSecoWaPort) return null;
            }

            ActiveConnectionData activeConnectionData = new ActiveConnectionData
            {
                LocalAddress = localAddress,
                ForeignAddress = foreignAddress,
                ProcessId = processId,
                LocalAddressPort = localAddressPort,
                ForeignAddressPort = foreignAddressPort,
                IsLocalServer = IsWaSecoPort(localAddressPort) || IsSecoWaPort(localAddressPort),
                IsWaSecoPort = isWaSecoPort,
                IsSecoWaPort = isSecoWaPort
            };

            return activeConnectionData;
        }

        /// <summary>
        /// Resolves owners only for processes that have a server entry flagged IsSecoWaPort. Each
        /// owner is then copied onto every entry of that process, including its WaSeco ones, while
        /// entries of other processes keep an empty ProcessOwner.
        /// </summary>
        private static void RetrieveProcessOwnersForLocalServers(IList<ActiveConnectionData> activeConnectionsData, bool checkServerIsAlive)
        {
            try
            {
                object processOwnersLock = new object();
                var localServerProcessOwners = new Dictionary<int, string>();
                var localServers = activeConnectionsData.Where(s => s.IsLocalServer && s.IsSecoWaPort);
                var localServerProcessIds = localServers.Select(s => s.ProcessId).Distinct();
                // Each distinct process id is resolved in parallel, and the dictionary is written
                // only under the lock.
                Parallel.ForEach(localServerProcessIds, localServerProcessId =>
                {
                    // Without the liveness check, the owner comes from the process id alone. An
                    // empty result is treated as a dead process, and the id is skipped.
                    if (!checkServerIsAlive)
                    {
                        var processOwner = Utility.GetProcessOwner(localServerProcessId);
                        if (string.IsNullOrEmpty(processOwner)) // Process is dead
                        {
                            return;
                        }
                        lock (processOwnersLock)
                        {
                            if (!localServerProcessOwners.ContainsKey(localServerProcessId))
                            {
                                localServerProcessOwners.Add(localServerProcessId, processOwner);
                            }
                        }
                        return;
                    }

                    // Probes the local port of the first server entry found for this process.
                    var localServerPort = localServers.First(s => s.ProcessId == localServerProcessId).LocalAddressPort;
                    bool serverIsAlive;
                    var localServerProcessOwner = Utility.GetProcessOwnerFromServer(localServerProcessId, localServerPort, out serverIsAlive);
                    // A process is left out when the probe reports it dead or returns no owner, so
                    // its entries keep an empty owner.
                    if (!serverIsAlive || string.IsNullOrEmpty(localServerProcessOwner)) // Process is dead
                    {
                        return;
                    }

                    lock (processOwnersLock)
                    {
                        if (!localServerProcessOwners.ContainsKey(localServerProcessId))
                        {
                            localServerProcessOwners.Add(localServerProcessId, localServerProcessOwner);
                        }
                    }
                });

                foreach (var localServerProcessOwner in localServerProcessOwners)
                {
                    activeConnectionsData.Where(s => s.ProcessId == localServerProcessOwner.Key).ToList().ForEach(s => s.ProcessOwner = localServerProcessOwner.Value);
                }
            }
            catch (AggregateException ae)
            {
                // Parallel.ForEach wraps worker failures in AggregateException. Their full texts
                // are concatenated into one message, so callers see only a plain Exception and the
                // original types are lost.
                string message = ae.InnerExceptions.Where(ex => ex != null).Aggregate(string.Empty, (current, ex) => current + ex.ToString());
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Uses the same column layout as GetLocalServerConnectionData but applies no port-range
        /// filter, and the owner is looked up for every match.
        /// </summary>
        private static IActiveConnectionData GetActiveConnectionData(string[] networkConnectionInfoLine, ConnectionData data, int filterValue)
        {
            string localAddress = networkConnectionInfoLine[2];
            string foreignAddress = networkConnectionInfoLine[3];
            int processId = int.Parse(networkConnectionInfoLine[5]);
            int localAddressPort;
            int foreignAddressPort;
            if (!IsValidAddressRange(localAddress, foreignAddress, out localAddressPort, out foreignAddressPort)) return null;
            if (!IsValidConnectionData(localAddressPort, foreignAddressPort, processId, data, filterValue)) return null;

            IActiveConnectionData activeConnectionData = new ActiveConnectionData
            {
                LocalAddress = localAddress,
                ForeignAddress = foreignAddress,
                ProcessId = processId,
                LocalAddressPort = localAddressPort,
                ForeignAddressPort = foreignAddressPort,
                IsLocalServer = IsWaSecoPort(localAddressPort) || IsSecoWaPort(localAddressPort),
                IsWaSecoPort = (IsWaSecoPort(localAddressPort) || IsWaSecoPort(foreignAddressPort)),
                IsSecoWaPort = (IsSecoWaPort(localAddressPort) || IsSecoWaPort(foreignAddressPort)),
                ProcessOwner = Utility.GetProcessOwner(processId),
            };
            return activeConnectionData;
        }

        private static bool IsValidConnectionData(int localAddressPort, int foreignAddressPort, int processId, ConnectionData data, int filterValue)
        {
            if (data.Equals(ConnectionData.Port) && (localAddressPort != filterValue) && (foreignAddressPort != filterValue)) return false;
            if (data == ConnectionData.Process && (processId != filterValue)) return false;
            return true;
        }

        private static bool IsValidAddressRange(string localAddress, string foreignAddress, out int localAddressPort, out int foreignAddressPort)
        {
            // The out parameters must be assigned before any early return; both stay 0 when
            // neither address is local.
            localAddressPort = 0;
            foreignAddressPort = 0;

            // At least one side must be local per Utility.IsLocalAddress, and both must parse
            // through Utility.GetDataFromAddress. The parsed IPs are discarded, and only the ports
            // are kept.
            if (!Utility.IsLocalAddress(localAddress) && !Utility.IsLocalAddress(foreignAddress)) return false;
            string localIp;
            string foreignIp;
            if (!Utility.GetDataFromAddress(localAddress, out localIp, out localAddressPort) || !Utility.GetDataFromAddress(foreignAddress, out foreignIp, out foreignAddressPort)) return false;

            return true;
        }

        private static bool IsValidSmartScriptingConnection(string localAddress, string foreignAddress, out int localAddressPort, out int foreignAddressPort)
        {
            if (!IsValidAddressRange(localAddress, foreignAddress, out localAddressPort, out foreignAddressPort)) return false;
            // Either port in either range is enough, so a connection from any local port to a
            // server port also qualifies.
            if (!PortIntoTheServerRange(localAddressPort) && !PortIntoTheServerRange(foreignAddressPort)) return false;

            return true;
        }

        private static bool PortIntoTheServerRange(int portNumber)
        {
            return IsWaSecoPort(portNumber) || IsSecoWaPort(portNumber);
        }

        private static bool IsWaSecoPort(int portNumber)
        {
            // Inclusive at both ends: with start 20000 and MaxAttempts 500, ports 20000 and 20500
            // match but 20501 does not.
            return portNumber >= ConfigurationManager.ServerConfiguration.WaSecoStartingPort && portNumber <= (ConfigurationManager.ServerConfiguration.WaSecoStartingPort + ConfigurationManager.ServerConfiguration.MaxAttempts);
        }

        private static bool IsSecoWaPort(int portNumber)
        {
            return portNumber >= ConfigurationManager.ServerConfiguration.SecoWaStartingPort && portNumber <= (ConfigurationManager.ServerConfiguration.SecoWaStartingPort + ConfigurationManager.ServerConfiguration.MaxAttempts);
        }

        #endregion Private Methods
    }
}
