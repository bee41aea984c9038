/*
 * Holds the connection helper's settings together with their built-in defaults. The same constants
 * feed both the constructor and the DefaultValue attributes. An object built directly and one
 * deserialized from a JSON file that omits some keys therefore end up with identical values for
 * those keys.
 */
#region Using Directives

using System.ComponentModel;
using Newtonsoft.Json;

#endregion Using Directives

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    /// <summary>
    /// This class managed the SmartScripting Local Server configuration values
    /// </summary>
    internal class LocalServerConfiguration : ILocalServerConfiguration
    {
        #region Member Variables

        /// <summary>
        /// EncryptionHelper takes the first 16 characters of this secret, so any configured value
        /// must be at least that long.
        /// </summary>
        private const string _tokenSecret = "TOKEN_SECRET_PLACEHOLDER_CHANGE_ME";
        private const string _logDirectory = ".SyrotecSmartScripting";
        private const string _registryPath = @"Syrotec\SmartScript";
        /// <summary>
        /// Each server range spans from its start to start+MaxAttempts inclusive. With these
        /// defaults that gives 20000–20500 and 21000–21500, 501 ports each.
        /// </summary>
        private const int _waSecoStartingPort = 20000;
        private const int _secoWaStartingPort = 21000;
        /// <summary>
        /// Used as the width of both port ranges in LocalServerConnection, so changing it widens or
        /// narrows both at once.
        /// </summary>
        private const int _maxAttempts = 500;
        private const int _waEventNotificationStartingPort = 22000;
        #endregion

        #region Public Properties

        /// <summary>
        /// Populate makes Json.NET write the DefaultValue into a property whose key is absent from
        /// the JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(_tokenSecret)]
        public string TokenSecret { get; set; }
        
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(_logDirectory)]
        public string LogDirectory { get; set; }

        [DefaultValue(_registryPath)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string RegistryPath { get; set; }

        [DefaultValue(_waSecoStartingPort)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int WaSecoStartingPort { get; set; }

        [DefaultValue(_secoWaStartingPort)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int SecoWaStartingPort { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(_maxAttempts)]
        public int MaxAttempts { get; set; }

        [DefaultValue(_waEventNotificationStartingPort)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int WaEventNotificationStartingPort { get; set; }
        #endregion

        #region Constuctor

        /// <summary>
        /// Gives the same values as Populate does, so the no-file path in ConfigurationManager
        /// matches an empty JSON object.
        /// </summary>
        public LocalServerConfiguration()
        {
            TokenSecret = _tokenSecret;
            LogDirectory = _logDirectory;
            RegistryPath = _registryPath;
            WaSecoStartingPort = _waSecoStartingPort;
            SecoWaStartingPort = _secoWaStartingPort;
            MaxAttempts = _maxAttempts;
            WaEventNotificationStartingPort = _waEventNotificationStartingPort;
        }
        #endregion
    }
}
