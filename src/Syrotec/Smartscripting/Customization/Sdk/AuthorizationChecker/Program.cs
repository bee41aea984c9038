/*
 * Command-line entry point: the first argument picks a query and the remaining arguments are
 * passed on to it. The single result string, error text included, is written to the console, with
 * the start and end logged around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal class Program
    {
        #region Main

        private static void Main(string[] args)
        {
            var param = string.Empty;
            // Builds a space-joined copy of the arguments for the log, with a trailing space.
            args.ToList().ForEach(s=>param += s + " ");
            // This first log call triggers LoggerService's static constructor and with it the
            // log4net configuration.
            LoggerService.LogDebug("START AUTH CHECKER with param: " + param);

            var result = string.Empty;
            try
            {
                if (args.Length > 0)
                {
                    // Command names are matched case-sensitively here, while the sub-type for
                    // PROCESS is upper-cased later.
                    switch (args[0])
                    {
                        case "SCRIPTS":
                            var scriptInfoService = new ScriptInfoService();
                            result = scriptInfoService.GetScripts();
                            break;
                        case "PROCESS":
                            var processInfoService = new ProcessInfoService();
                            result = processInfoService.CheckIncomingConnection(GetParameters(args));
                            break;
                        case "USEROWNER":
                            processInfoService = new ProcessInfoService();
                            result = processInfoService.GetUserOwner();
                            break;
                        case "PROCESSOWNER":
                            processInfoService = new ProcessInfoService();
                            result = processInfoService.GetProcessOwner(GetParameters(args));
                            break;
                    }
                }

                // An unknown command and arguments a service rejected both end up here, since the
                // services signal bad input with an empty string.
                if (string.IsNullOrEmpty(result))
                {
                    result = string.Format("Error parameters: {0}", RetrieveParameters(args));
                    LoggerService.LogError(result);
                }
            }
            catch (Exception ex)
            {
                result = string.Format("Error: {0} - Parameters: {1}", ex.Message, RetrieveParameters(args));
                LoggerService.LogError(result);
            }

            LoggerService.LogDebug("END AUTH CHECKER" );
            // Write is used, not WriteLine, so the output carries no trailing newline.
            Console.Write(result);
        }
        #endregion

        #region Aux methods

        private static string[] GetParameters(IList<string> args)
        {
            // Removes every element equal to the first argument, not only the first position, e.g.
            // PROCESS PORT 8080 gives [PORT, 8080].
            return args.Where(w => w != args[0]).ToArray();
        }

        private static string RetrieveParameters(string[] args)
        {
            if (args == null || !args.Any())
            {
                return "no parameters found";
            }
            return string.Join(" ", args);
        }
        #endregion
    }
}
