/*
 * Drives the authorization checker as a separate program through Package.Check, passing command
 * words as arguments and parsing the JSON or text it prints on stdout. Each test builds the
 * registry keys, configuration file, bridges or clients it needs and removes or kills them in a
 * finally block, so later tests start clean. The cases cover listing scripts, deciding whether a
 * client's port belongs to the current user's bridge, encrypting the owner name, rejecting
 * unusable parameters and reporting a missing connection or local server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using Xunit;

namespace Backend.Tests
{
    public class AuthorizationCheckerTests
    {
        [Fact]
        public void Scripts_lists_the_scripts_under_the_configured_registry_path()
        {
            var configuration = Path.Combine(Package.Folder, "multiserver.conf.json");
            // The file goes into Package.Folder, the working directory Package.Start gives the
            // checker; its RegistryPath names the subtree the next two keys are created under,
            // below SOFTWARE.
            File.WriteAllText(configuration, "{\"RegistryPath\": \"Syrotec\\\\BackendTest\"}");
            // Disposing each key at the end of its using block writes the values out before the
            // checker, a separate process, reads them.
            using (var script = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Syrotec\BackendTest\ScriptA"))
            {
                script.SetValue("Path", @"C:\Scripts\a");
                script.SetValue("Version", "1.0");
            }
            // ScriptB gets no Version value, so the checker is expected to report its Version as
            // JSON null.
            using (var script = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Syrotec\BackendTest\ScriptB"))
            {
                script.SetValue("Path", @"C:\Scripts\b");
            }

            try
            {
                // Sorting by Name puts ScriptA at index 0 and ScriptB at index 1 whatever order
                // the checker lists them in; names are compared lowercased, so the case of the key
                // names does not matter.
                var scripts = JArray.Parse(Package.Check("SCRIPTS")).OrderBy(s => (string)s["Name"]).ToList();

                Assert.Equal(new[] { "scripta", "scriptb" }, scripts.Select(s => ((string)s["Name"]).ToLower()));
                Assert.Equal("1.0", (string)scripts[0]["Version"]);
                Assert.Equal(JTokenType.Null, scripts[1]["Version"].Type);
                Assert.Equal(@"C:\Scripts\b", (string)scripts[1]["Path"]);
            }
            finally
            {
                File.Delete(configuration);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Syrotec\BackendTest");
            }
        }

        [Fact]
        public void Process_accepts_the_current_users_client_and_sends_another_users_to_their_own_bridge()
        {
            var started = new List<Process>();
            try
            {
                // Both clients connect to myPort, the current user's bridge, so theirClient
                // reaches a bridge whose owner is not the client's owner.
                var myPort = Package.StartBridge(null, started);
                var theirPort = Package.StartBridge(Package.OtherUser, started);
                var myClient = Package.StartClient(null, myPort, started);
                var theirClient = Package.StartClient(Package.OtherUser, myPort, started);

                Assert.Equal("{\"status\":true}", Package.Check("PROCESS", "PORT", myClient.ToString()));

                // For the other user's client the checker refuses and points to theirPort, the
                // bridge run by the same user as that client, which is why both owner fields must
                // match.
                var answer = JObject.Parse(Package.Check("PROCESS", "PORT", theirClient.ToString()));
                Assert.False((bool)answer["status"]);
                Assert.Equal(myPort, (int)answer["portRequested"]);
                Assert.Equal(theirPort, (int)answer["portToUse"]);
                Assert.Equal((string)answer["portRequesterOwner"], (string)answer["portToUseOwner"]);
            }
            finally
            {
                // Kill ignores processes that have already ended; without it the bridges and
                // clients would outlive the test and keep their ports open.
                Package.Kill(started);
            }
        }

        [Fact]
        public void Userowner_and_processowner_give_the_same_encrypted_owner()
        {
            var user = JObject.Parse(Package.Check("USEROWNER"));
            // PROCESSOWNER is given this test's own process id, so its encrypted owner must equal
            // the one USEROWNER gives for the current user.
            var process = JObject.Parse(Package.Check("PROCESSOWNER", Process.GetCurrentProcess().Id.ToString()));

            var expected = (Environment.MachineName + "\\" + Environment.UserName).ToLower();
            Assert.Equal(expected, (string)user["userOwner"]);
            Assert.Equal(expected, EncryptionHelper.Decrypt((string)user["userOwnerEncrypted"]));
            Assert.Equal((string)user["userOwnerEncrypted"], (string)process["processOwner"]);
        }

        [Theory]
        [InlineData("", "Error parameters: no parameters found")]
        [InlineData("FOO", "Error parameters: FOO")]
        [InlineData("PROCESS KIND 1", "Error parameters: PROCESS KIND 1")]
        [InlineData("PROCESSOWNER abc", "Error parameters: PROCESSOWNER abc")]
        public void Unusable_parameters_are_an_error(string args, string expected)
        {
            // Splitting with RemoveEmptyEntries turns the empty string into no arguments at all;
            // otherwise the expected message echoes the arguments joined by single spaces.
            Assert.Equal(expected, Package.Check(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        [Fact]
        public void Process_reports_a_missing_connection_or_local_server()
        {
            // Port 1 has no entry in the connection table, and no bridge runs under the owner
            // NOBODY.
            Assert.Equal("{\"status\":false,\"message\":\"#ERR1: Connection not found\"}", Package.Check("PROCESS", "PORT", "1"));
            Assert.Equal("{\"status\":false,\"message\":\"#ERR3: Local Server not found\"}", Package.Check("PROCESS", "USEROWNER", "NOBODY"));
        }

        [Fact]
        public void Process_accepts_the_current_user_by_process_id_and_by_owner()
        {
            var owner = (string)JObject.Parse(Package.Check("USEROWNER"))["userOwnerEncrypted"];

            Assert.Equal("{\"status\":true}", Package.Check("PROCESS", "PROCESSID", Process.GetCurrentProcess().Id.ToString()));
            // The encrypted owner is sent lowercased, so the checker is expected to compare owners
            // without regard to case.
            Assert.Equal("{\"status\":true}", Package.Check("PROCESS", "USEROWNER", owner.ToLower()));
        }
    }
}
