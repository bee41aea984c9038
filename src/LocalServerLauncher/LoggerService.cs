/*
 * Sets up log4net for the launcher. It looks for log4net.config in the current working directory
 * and, if found, fills the LogFolder and LogApplication context properties before loading and
 * watching that file. If the file is missing or any step throws, it falls back to the basic
 * console configuration. Stop resets the repository's configuration.
 */
using System;
using System.IO;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using log4net;
using log4net.Config;

namespace LocalServerLauncher
{
    internal static class LoggerService
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        private static string _log4Net;

        public static void Init()
        {
            LoadLoggerConfiguration();
        }

        public static void Stop()
        {
            LogManager.GetRepository().ResetConfiguration();
        }

        private static void LoadLoggerConfiguration()
        {
            try
            {
                // The path is relative to the current directory, not the executable's folder, so
                // the result depends on the directory the process started in.
                _log4Net = Directory.GetCurrentDirectory() + "\\log4net.config";

                var log4NetFile = new FileInfo(_log4Net);
                if (!log4NetFile.Exists)
                {
                    BasicConfigurator.Configure();
                    return;
                }

                // Set before configuring so that settings read from the file can refer to these
                // properties.
                GlobalContext.Properties["LogFolder"] = ConnectionHelper.GetLocalServerConfiguration().LogDirectory;
                GlobalContext.Properties["LogApplication"] = "smartscriptinglauncher";

                XmlConfigurator.ConfigureAndWatch(log4NetFile);
            }
            catch (Exception)
            {
                BasicConfigurator.Configure(); //If something went wrong
            }
        }
    }
}
