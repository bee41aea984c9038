/*
 * Public entry point of the connection helper: every method forwards unchanged to
 * LocalServerConnection, LocalServerServiceInspector, Utility or ConfigurationManager, so results
 * and exceptions come from those types. Each retrieval call takes a fresh connection table from
 * Utility.GetNetworkConnections. Nothing is cached here apart from the configuration, which
 * ConfigurationManager loads once per process.
 */
#region Using Directives
using System.Linq;
using System.Collections.Generic;
#endregion

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    public class ConnectionHelper
    {

        /// <summary>
        /// This function retrieves the list of connections where one of the addresses is 127.0.0.1 and the remote port range is between WaSecoStartingPort and WaEventNotificationStartingPort
        /// </summary>
        ///
        /// <param name="connectionType">
        /// Specifies the 'SmartScripting Local Server' Connection Type
        /// <para>The <c>ConnectionType.All</c> value represents the default value</para>
        /// </param>
        /// <param name="checkServerIsAlive">
        /// Specifies whether check if Local Server is Alive
        /// <para>The <c>true</c> value represents the default value</para>
        /// </param>
        /// <returns> Collection whose elements are IActiveConnectionData; empty if no connections are found</returns>
        public static IEnumerable<IActiveConnectionData> RetrieveLocalServerConnections(ConnectionType connectionType = ConnectionType.All, bool checkServerIsAlive = true)
        {
            // Keeps TCP rows where either address passes Utility.IsLocalAddress and either port
            // lies in [WaSecoStartingPort, WaSecoStartingPort+MaxAttempts] or [SecoWaStartingPort,
            // SecoWaStartingPort+MaxAttempts]. With the defaults that is 20000–20500 or
            // 21000–21500, so a port of 20700 is dropped. ConnectionType may then remove one of
            // the two ranges, and the result is ordered by local port.
            return LocalServerConnection.RetrieveLocalServerConnections(connectionType, checkServerIsAlive);
        }

        /// <summary>
        /// This function retrieves the list of connections by the requested parameter
        /// </summary>
        /// <param name="data">
        ///         Retrieves connections where local or remote port is equal to 'filterValue' parameter value
        ///         Retrieves connections where processId is equal to 'filterValue' parameter value
        /// </param>
        /// <param name="filterValue">
        ///         An integer representing the filtering parameter
        ///         It might be represents the Port Number on which retrieves connections or the process identifier for owner process
        /// </param>
        /// <returns> Collection whose elements are IActiveConnectionData; empty if no connections are found</returns>
        public static IEnumerable<IActiveConnectionData> RetrieveConnections(ConnectionData data, int filterValue)
        {
            // No port-range test applies here: any TCP row touching a local address qualifies if a
            // Port filter matches either endpoint or a Process filter matches its PID. Any other
            // ConnectionData value keeps every such row, and ProcessOwner is looked up for each
            // match.
            return LocalServerConnection.RetrieveConnections(data, filterValue);
        }

        /// <summary>
        /// This function retrieves the list of local servers
        /// </summary>
        ///
        ///  <param name="connectionType">
        /// Specifies the 'SmartScripting Local Server' Connection Type
        /// <para>The <c>ConnectionType.All</c> value represents the default value</para>
        /// </param>
        /// <param name="checkServerIsAlive">
        /// Specifies whether check if Local Server is Alive
        /// <para>The <c>true</c> value represents the default value</para>
        /// </param>
        /// <param name="onlyCurrentUser">
        /// Specifies whether or not selects only Local Servers owned by current user.
        /// If set to <c>true</c> returns only Local Servers owned by current user.
        /// <para>The <c>false</c> value represents the default value</para>
        /// </param>
        ///
        /// <returns> Collection whose elements are IActiveConnectionData; empty if no connections are found</returns>
        public static IEnumerable<IActiveConnectionData> RetrieveLocalServers(bool onlyCurrentUser = false, ConnectionType connectionType = ConnectionType.All, bool checkServerIsAlive = true)
        {
            // Returns only entries whose local port lies in a server range, grouped by process.
            // Processes appear in order of their lowest local port, and each group is sorted by
            // port. With onlyCurrentUser, owners are compared case-insensitively with
            // GetProcessOwner(), so entries whose owner stayed empty do not match a non-empty
            // current user.
            return LocalServerConnection.RetrieveLocalServers(onlyCurrentUser, connectionType, checkServerIsAlive);
        }

        /// <summary>
        /// This function checks whether a connection is still open
        /// </summary>
        /// <param name="address">
        /// Identity of server connection
        /// </param>
        ///
        /// <returns>
        /// <para><c>true</c> value if connection is open</para>
        /// <para><c>false</c> value if connection is closed</para>
        /// </returns>
        public static bool CheckLocalServerIsAlive(string address)
        {
            // The address string is passed unchanged to LocalServerServiceInspector, which alone
            // decides liveness.
            return LocalServerServiceInspector.CheckLocalServerIsAlive(address);
        }

        /// <summary>
        /// This function returns current configuration.
        /// </summary>
        ///
        /// <returns>
        /// <para><c>LocalServerConfiguration</c> value that contains current configuration</para>
        /// </returns>
        public static ILocalServerConfiguration GetLocalServerConfiguration()
        {
            // Returns the same object ConfigurationManager holds, so any state changed on it is
            // seen by later port-range checks.
            return ConfigurationManager.ServerConfiguration;
        }

        /// <summary>
        /// This function returns windows user who owns current process
        /// </summary>
        ///
        /// <returns>
        /// <para><c>string</c> value that contains windows user who owns current process</para>
        /// </returns>
        public static string GetProcessOwner()
        {
            return Utility.GetProcessOwner();
        }

        /// <summary>
        /// This function returns windows user who owns a given process
        /// </summary>
        ///
        /// <param name="processId">
        /// Process identifier
        /// </param>
        ///
        /// <returns>
        /// <para><c>string</c> value that contains windows user who owns a given process</para>
        /// </returns>
        public static string GetProcessOwner(int processId)
        {
            return Utility.GetProcessOwner(processId);
        }

        /// <summary>
        /// This function returns windows user who owns a given process
        /// </summary>
        ///
        /// <param name="activeConnections">
        /// Active connections to look the process up in
        /// </param>
        ///
        /// <param name="processId">
        /// Process identifier
        /// </param>
        ///
        /// <returns>
        /// <para><c>string</c> value that contains windows user who owns a given process</para>
        /// </returns>
        public static string GetProcessOwnerFromServers(IEnumerable<IActiveConnectionData> activeConnections, int processId)
        {
            return Utility.GetProcessOwnerFromServers(activeConnections, processId);
        }

        /// <summary>
        /// This function returns user who owns the local server related to localAddressPort and checks if it is still active
        /// </summary>
        ///
        /// <param name="localAddressPort">
        /// Process local address port
        /// </param>
        ///
        /// <param name="serverIsAlive">
        /// Server status: <c>true</c> if server is alive, <c>false</c> if server is no longer active.
        /// </param>
        ///
        /// <returns>
        /// User who owns the local server
        /// </returns>
        public static string GetProcessOwnerFromServer(int localAddressPort, out bool serverIsAlive)
        {
            // Calls Utility's two-argument overload; LocalServerConnection instead uses a
            // three-argument form that also passes the process id.
            return Utility.GetProcessOwnerFromServer(localAddressPort, out serverIsAlive);
        }
    }
}
