/*
 * Loads the server configuration once per process from a JSON file, or uses built-in defaults when
 * the file is absent. It exposes the result through a static field that the port-range checks read
 * on every call.
 */
#region Using Directives

using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.IO;

#endregion

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    internal class ConfigurationManager
    {
        #region Member Variables
        /// <summary>
        /// A relative path, resolved against the current working directory rather than the assembly
        /// folder.
        /// </summary>
        private const string ConfigFile = "multiserver.conf.json";
        private static readonly log4net.ILog log = LogManager.GetLogger(typeof(ConfigurationManager));
        #endregion

        #region Static Constructor

        static ConfigurationManager()
        {
            // Runs on first use of the class. Invalid JSON escapes here as a
            // TypeInitializationException and leaves the class unusable afterwards.
            ServerConfiguration = GetConfigurationKeys();
        }

        #endregion Constructor

        #region Public Propoerties

        /// <summary>
        /// Writable, so assigning another object changes later port-range tests. EncryptionHelper,
        /// however, reads TokenSecret only once.
        /// </summary>
        public static ILocalServerConfiguration ServerConfiguration;

        #endregion Public Propoerties
        private static ILocalServerConfiguration GetConfigurationKeys()
        {
            ILocalServerConfiguration serverConfiguration;
            if (File.Exists(ConfigFile))
            {
                using (StreamReader reader = new StreamReader(ConfigFile))
                {
                    string jsonString = reader.ReadToEnd();
                    serverConfiguration = JsonConvert.DeserializeObject<LocalServerConfiguration>(jsonString);
                }
                log.DebugFormat("ConfigurationManager: Local Server configuration values loaded from {0} file", ConfigFile);
            }
            else
            {
                log.DebugFormat("ConfigurationManager: {0} not found. Local Server default configuration values loaded", ConfigFile);
                serverConfiguration = new LocalServerConfiguration();
            }
            return serverConfiguration;
        }
    }
}
