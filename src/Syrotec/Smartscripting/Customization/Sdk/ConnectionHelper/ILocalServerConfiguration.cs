namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    /// <summary>
    /// Represents the local server configuration
    /// </summary>
    public interface ILocalServerConfiguration
    {
        /// <summary>
        /// Gets the token secret key
        /// </summary>
        string TokenSecret { get; }

        /// <summary>
        /// Gets the log directory
        /// </summary>
        string LogDirectory { get; }

        /// <summary>
        /// Gets the registry path
        /// </summary>
        string RegistryPath { get; }

        /// <summary>
        /// Gets the wa seco start port number
        /// </summary>
        int WaSecoStartingPort { get; }
        
        /// <summary>
        /// Gets the seco wa start port number
        /// </summary>
        int SecoWaStartingPort { get; }

        /// <summary>
        /// Gets the max attempts
        /// </summary>
        int MaxAttempts { get; }

        /// <summary>
        /// Gets the starting port number for web events
        /// </summary>
        int WaEventNotificationStartingPort { get; }
    }
}
