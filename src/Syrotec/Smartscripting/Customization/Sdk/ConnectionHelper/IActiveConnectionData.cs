namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    /// <summary>
    /// Represents port connection type that could be between Windows Application and SmartScripting.
    /// This is defined by its type: WaSeco (1) or SecoWa (2).
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Connection type for retrieve all active connections
        /// </summary>
        All = 0,

        /// <summary>
        /// Connection between Windows Application and SmartScripting (identified by low number)
        /// </summary>
        FromWindowsApplicationToSeco = 1,

        /// <summary>
        /// Connection between SmartScripting and Windows Application (identified by high number)
        /// </summary>
        FromSecoToWindowsApplication = 2
    }

    /// <summary>
    /// Represents the data a connection is retrieved from: port or process.
    /// </summary>
    public enum ConnectionData
    {
        /// <summary>
        /// Connection is retrieved from port.
        /// </summary>
        Port,

        /// <summary>
        /// Connection is retrieved from processId.
        /// </summary>
        Process
    }

    /// <summary>
    /// Represents information about active connections
    /// </summary>
    public interface IActiveConnectionData
    {
        /// <summary>
        /// Gets the local address
        /// </summary>
        string LocalAddress { get; }

        /// <summary>
        /// Gets the local port number
        /// </summary>
        int LocalAddressPort { get; }

        /// <summary>
        /// Gets the remote address
        /// </summary>
        string ForeignAddress { get; }

        /// <summary>
        /// Gets the remote port number
        /// </summary>
        int ForeignAddressPort { get; }

        /// <summary>
        /// Gets a value indicating whether is local server
        /// </summary>
        bool IsLocalServer { get; }

        /// <summary>
        /// Gets a value indicating whether is connection between Windows Application and SmartScripting (identified by WaSecoPort)
        /// </summary>
        bool IsWaSecoPort { get; }

        /// <summary>
        /// Gets a value indicating whether is connection between SmartScripting and Windows Application (identified by SecoWaPort)
        /// </summary>
        bool IsSecoWaPort { get; }

        /// <summary>
        /// Gets the process id
        /// </summary>
        int ProcessId { get; }

        /// <summary>
        /// Gets the process owner
        /// </summary>
        string ProcessOwner { get; }
    }


}
