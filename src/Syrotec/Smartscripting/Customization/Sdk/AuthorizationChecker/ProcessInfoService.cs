/*
 * Answers the checker's process and connection queries and returns each answer as a compact JSON
 * string, or as an empty string when the parameters do not fit, which Program reports as a
 * parameter error. Connection checks resolve the owner of the calling process and compare it,
 * ignoring case, with the owner of this process. A match gives status true; otherwise they look
 * for a local server connection owned by the caller's owner and report its port. The active
 * connection list and the current owner are fetched lazily and cached per instance, so one
 * instance answers from a single snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal class ProcessInfoService
    {
        #region Fields

        /// <summary>
        /// These codes reach the caller only through the message field of ServerAuthResponse.
        /// </summary>
        private static readonly string _authErrorConnectionNotFound = "#ERR1: Connection not found";
        private static readonly string _authErrorProcessIdIsZero = "#ERR2: Process id equals to zero";
        private static readonly string _authErrorLocalServerNotFound = "#ERR3: Local Server not found";

        private IEnumerable<IActiveConnectionData> _activeConnections;
        private string _currentProcessOwner;

        #endregion

        #region Properties

        /// <summary>
        /// Active connections are fetched once per instance and reused by every lookup that
        /// follows.
        /// </summary>
        private IEnumerable<IActiveConnectionData> ActiveConnections => _activeConnections ?? (_activeConnections = ConnectionHelper.ConnectionHelper.RetrieveLocalServerConnections(ConnectionType.All, true));
        
        /// <summary>
        /// The ?? pattern does not cache a null owner, so GetProcessOwner is called again on each
        /// access until it returns a value.
        /// </summary>
        private string CurrentProcessOwner => _currentProcessOwner ?? (_currentProcessOwner = ConnectionHelper.ConnectionHelper.GetProcessOwner());

        #endregion

        #region Methods
        public string GetUserOwner()
        {
            // status reflects only whether the raw owner is non-empty; userOwner carries
            // EncryptionHelper.Decrypt applied to that value and userOwnerEncrypted carries the
            // raw value.
            var processOwner = CurrentProcessOwner;
            var processOwnerDecrypted = EncryptionHelper.Decrypt(CurrentProcessOwner);
            var resultConfig = new JObject
            {
                { "status", !string.IsNullOrEmpty(processOwner)},
                { "userOwner", processOwnerDecrypted },
                {"userOwnerEncrypted", processOwner }
            };
            return resultConfig.ToString(Formatting.None);
        }
        public string GetProcessOwner(string[] parameters)
        {
            var result = string.Empty;
            int processId;
            // Exactly one numeric argument is required, e.g. ["4120"]; anything else yields an
            // empty string.
            if (parameters.Length == 1 && int.TryParse(parameters[0], out processId))
            {
                var processOwner = ConnectionHelper.ConnectionHelper.GetProcessOwner(processId);
                var resultConfig = new JObject
                {
                    { "status", !string.IsNullOrEmpty(processOwner)},
                    { "processId", processId },
                    {"processOwner", processOwner }
                };

                result = resultConfig.ToString(Formatting.None);
            }

            return result;
        }

        public string CheckIncomingConnection(string[] parameters)
        {
            var result = string.Empty;
            if (parameters.Length == 2)
            {
                // The type keyword is upper-cased, so "port" and "PORT" both select the port
                // check; an unknown keyword, a non-numeric value or an empty owner leaves result
                // empty.
                var connectionType = parameters[0].ToUpper();
                var connectionValue = parameters[1];
                switch (connectionType)
                {
                    case "PROCESSID":
                        int processId;
                        if (int.TryParse(connectionValue, out processId))
                        {
                            result = CheckAccessByProcess(processId);
                        }
                        break;
                    case "PORT":
                        int port;
                        if (int.TryParse(connectionValue, out port))
                        {
                            result = CheckAccessByPort(port);
                        }
                        break;
                    case "USEROWNER":
                        if (!string.IsNullOrEmpty(connectionValue))
                        {
                            result = CheckAccessByUserOwner(connectionValue);
                        }
                        break;
                }
            }
            return result;
        }
        private string CheckAccessByProcess(int processId)
        {
            // When the given process already runs under this process's owner, the response is just
            // status true and no connection lookup happens.
            var sameProcessOwners = CompareProcessOwners(processId);
            var serverResults = sameProcessOwners
                ? new ServerAuthResponse {ServerFound = true}
                : RetrieveLocalServerData(ConnectionData.Process, processId);

            // Ignoring nulls drops unset nullable ports and strings, so a same-owner answer
            // serializes as {"status":true}.
            return JsonConvert.SerializeObject(serverResults, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        private string CheckAccessByPort(int portCaller)
        {
            var serverResults = RetrieveLocalServerData(ConnectionData.Port, portCaller);

            return JsonConvert.SerializeObject(serverResults, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        private string CheckAccessByUserOwner(string userOwner)
        {
            var serverResults = RetrieveLocalServerData(userOwner);

            return JsonConvert.SerializeObject(serverResults, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Finds the caller's connection by process id or by port, taking the first one that is not
        /// a local server connection. It then decides whether that connection's owner matches this
        /// process or which local server port the caller should use instead.
        /// </summary>
        private ServerAuthResponse RetrieveLocalServerData(ConnectionData filterConnection, int filterValue)
        {
            var result = new ServerAuthResponse();
            var callerConnections = ConnectionHelper.ConnectionHelper.RetrieveConnections(filterConnection, filterValue);
            var callerConnection = callerConnections.FirstOrDefault(c => !c.IsLocalServer);
            if (callerConnection == null)
            {
                LoggerService.LogDebug($"Error to find caller connection into active connections list for client caller {filterConnection} {filterValue}");
                result.Message = _authErrorConnectionNotFound;
                return result;
            }

            // With process id 0 the owner cannot be resolved, so the response carries the called
            // port and the owner from the connection record together with #ERR2, and status stays
            // false.
            if (callerConnection.ProcessId == 0)
            {
                LoggerService.LogDebug($"Error, the caller connection has process id equals to zero for client caller {filterConnection} {filterValue}");
                result.ServerPortCalled = callerConnection.ForeignAddressPort;
                result.ServerPortCalledOwner = callerConnection.ProcessOwner;
                result.Message = _authErrorProcessIdIsZero;
                return result;
            }

            var callerConnectionProcessOwner = RetrieveProcessOwner(callerConnection.ProcessId);
            // The owner comparison ignores case; a match leaves only status true in the output.
            result.ServerFound = CompareProcessOwners(callerConnectionProcessOwner);
            if (!result.ServerFound)
            {
                result.ServerPortCalled = callerConnection.ForeignAddressPort;
                result.ServerPortCalledOwner = callerConnectionProcessOwner;

                // Candidates are local server connections of the caller's owner with a compatible
                // port kind, ordered by local port so the lowest wins, e.g. ports 9002 and 9001
                // give 9001.
                var activeConnections = ActiveConnections.Where(c => FilterServerConnection(c, callerConnection, callerConnectionProcessOwner)).OrderBy(c=>c.LocalAddressPort);
                var server = activeConnections.FirstOrDefault();
                // Without a candidate, status stays false and portRequested is set, but there is
                // no portToUse and no message.
                if (server == null)
                {
                    LoggerService.LogDebug($"Error to find into the active server connection results the port to be called for client caller {filterConnection} {filterValue} - Process id {callerConnection.ProcessId} - Process owner {callerConnectionProcessOwner}");
                }
                else
                {
                    result.ServerPortToContact = server.LocalAddressPort;
                    result.ServerPortToContactOwner = server.ProcessOwner;
                }
            }

            return result;
        }

        private ServerAuthResponse RetrieveLocalServerData(string userOwner)
        {
            var result = new ServerAuthResponse();
            // A user owner equal to this process's owner, ignoring case, succeeds without
            // searching the connections.
            if (string.Equals(CurrentProcessOwner, userOwner, StringComparison.InvariantCultureIgnoreCase))
            {
                result.ServerFound = true;
                return result;
            }

            // Unlike the connection-based lookup, this takes the first matching local server in
            // list order rather than the one with the lowest port.
            var server = ActiveConnections.FirstOrDefault(s => s.IsLocalServer && string.Equals(s.ProcessOwner, userOwner, StringComparison.InvariantCultureIgnoreCase));
            if (server == null)
            {
                LoggerService.LogDebug($"Error to find local server instance for user owner {userOwner}");
                result.Message = _authErrorLocalServerNotFound;
                return result;
            }

            result.ServerPortToContact = server.LocalAddressPort;
            result.ServerPortToContactOwner = server.ProcessOwner;
            return result;
        }

        private string RetrieveProcessOwner(int processId)
        {
            // The direct lookup is tried first; only when it returns null or empty are the cached
            // connections not owned by this process handed to GetProcessOwnerFromServers.
            var processOwner = ConnectionHelper.ConnectionHelper.GetProcessOwner(processId);
            if (string.IsNullOrEmpty(processOwner))
            {
                var activeConnections = ActiveConnections.Where(c => !string.Equals(c.ProcessOwner, CurrentProcessOwner, StringComparison.InvariantCultureIgnoreCase));
                processOwner = ConnectionHelper.ConnectionHelper.GetProcessOwnerFromServers(activeConnections, processId);
            }

            return processOwner;
        }

        private  bool CompareProcessOwners(string processOwner)
        {
            return string.Equals(CurrentProcessOwner, processOwner, StringComparison.InvariantCultureIgnoreCase);
        }

        private  bool CompareProcessOwners(int processId)
        {
            // Looks the owner up directly, without the fallback in RetrieveProcessOwner;
            // string.Equals treats two nulls as equal.
            return string.Equals(CurrentProcessOwner, ConnectionHelper.ConnectionHelper.GetProcessOwner(processId), StringComparison.InvariantCultureIgnoreCase);
        }

        private bool FilterServerConnection(IActiveConnectionData activeConnection, IActiveConnectionData callerConnection, string callerConnectionProcessOwner)
        {
            // A candidate must be a local server connection owned by the caller's owner, compared
            // without case.
            if (!activeConnection.IsLocalServer || !string.Equals(activeConnection.ProcessOwner, callerConnectionProcessOwner, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // A server on a WaSeco port only serves callers on a WaSeco port, and the same holds
            // for SecoWa, while a server with neither flag accepts any caller; e.g. a server with
            // IsWaSecoPort is rejected for a caller without it.
            if ((activeConnection.IsWaSecoPort && !callerConnection.IsWaSecoPort) ||
                (activeConnection.IsSecoWaPort && !callerConnection.IsSecoWaPort))
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
