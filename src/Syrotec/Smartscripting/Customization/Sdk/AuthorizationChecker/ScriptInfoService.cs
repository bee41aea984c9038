/*
 * Lists installed scripts by reading the subkeys of a registry path, taken from the local server
 * configuration, under HKEY_LOCAL_MACHINE. It returns them as a JSON array of Name, Version and
 * Path. Both the Wow6432Node branch and the plain SOFTWARE branch are scanned, and their results
 * are appended in that order.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;


namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal class ScriptInfoService
    {
        #region Methods

        public string GetScripts()
        {
            var scripts = GetRegistryKeys(ConnectionHelper.ConnectionHelper.GetLocalServerConfiguration().RegistryPath);
            // When no keys are found this yields [], which is non-empty, so Program passes it on
            // as a normal result.
            var jsonResult = JsonConvert.SerializeObject(scripts);

            LoggerService.LogDebug("GetScripts result: " + jsonResult);
            return jsonResult;
        }

        private IEnumerable<Script> GetRegistryKeys(string registryPath)
        {
            LoggerService.LogDebug("Retrieve scripts from registry");
            IList<Script> result = new List<Script>();

            // Nothing is de-duplicated, so a script listed under both branches appears twice; a
            // missing branch is skipped.
            var registryBasePaths = new[] {@"SOFTWARE\Wow6432Node", "SOFTWARE"};
            foreach (var registryBasePath in registryBasePaths)
            {
                // E.g. a registryPath of App\Scripts gives SOFTWARE\Wow6432Node\App\Scripts on the
                // first pass.
                var path = Path.Combine(registryBasePath, registryPath);
                using (var registryKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (registryKey == null)
                    {
                        continue;
                    }

                    foreach (var key in registryKey.GetSubKeyNames())
                    {
                        var registrySubPath = Path.Combine(path, key);
                        using (var scriptKey = Registry.LocalMachine.OpenSubKey(registrySubPath))
                        {
                            if (scriptKey == null)
                            {
                                continue;
                            }

                            // The subkey name becomes the script name; Path and Version are null
                            // when the value is missing or is not a string.
                            result.Add(new Script
                            {
                                Name = key,
                                Path = scriptKey.GetValue("Path") as string,
                                Version = scriptKey.GetValue("Version") as string
                            });

                            LoggerService.LogDebug($"Script: {key} - Path: {scriptKey.GetValue("Path") as string} - Version: {scriptKey.GetValue("Version") as string}");
                        }
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
