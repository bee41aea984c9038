/*
 * Writes log4net messages tagged with the current process id, after the static constructor
 * configures logging once, before the first message is written. Configuration comes from
 * log4net.config in the working directory, with two global properties set for it. When that file
 * is missing, or loading throws, basic configuration is used instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using log4net;
using log4net.Config;

namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal static class LoggerService
    {
        #region Fields

        private static readonly ILog _log;
        private static string _log4Net;
        private static readonly int _processId;

        #endregion

        #region Constructors

        static LoggerService()
        {
            // The logger is named after Program, so every entry carries that logger name.
            _log = LogManager.GetLogger(typeof(Program));
            _processId = Process.GetCurrentProcess().Id;
            LoadLoggerConfiguration();
        }

        #endregion

        #region Methods

        public static void Stop()
        {
            LogManager.GetRepository().ResetConfiguration();
        }

        public static void LogError(string message)
        {
            // Every message gets the prefix P<pid>#, e.g. process 4120 logging "x" writes "P4120#
            // x".
            _log.ErrorFormat("P{0}# {1}", _processId, message);
        }
        public static void LogInfo(string message)
        {
            _log.InfoFormat("P{0}# {1}", _processId, message);
        }

        public static void LogDebug(string message)
        {
            _log.DebugFormat("P{0}# {1}", _processId, message);
        }

        private static void LoadLoggerConfiguration()
        {
            try
            {
                // This path is resolved against the current working directory, not the
                // executable's folder.
                _log4Net = Directory.GetCurrentDirectory() + "\\log4net.config";
                var file = new FileInfo(_log4Net);
                if (!file.Exists)
                {
                    BasicConfigurator.Configure();
                }
                else
                {
                    // Both properties are set before XmlConfigurator runs so that the config file
                    // can refer to LogFolder and LogApplication when it is read.
                    GlobalContext.Properties["LogFolder"] = ConnectionHelper.ConnectionHelper.GetLocalServerConfiguration().LogDirectory;
                    GlobalContext.Properties["LogApplication"] = "smartscriptingauthchecker";
                    XmlConfigurator.ConfigureAndWatch(file);
                }
            }
            catch (Exception)
            {
                BasicConfigurator.Configure();
            }
        }
        #endregion
    }
}
