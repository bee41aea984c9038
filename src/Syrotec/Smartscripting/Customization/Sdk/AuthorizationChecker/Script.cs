/*
 * Carries one registry script entry that ScriptInfoService serializes as JSON.
 */
namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal class Script
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
    }
}
