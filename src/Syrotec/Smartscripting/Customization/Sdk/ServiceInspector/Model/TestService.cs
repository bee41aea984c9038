/*
 * Runs a fixed set of environment checks and publishes their results as one list of TestElement
 * objects through the TestElements property, whose setter raises a change notification. A first
 * run starts on a background worker as soon as the service is constructed, and later runs happen
 * whenever RunTests is called directly. Each run fetches two connection lists once and passes them
 * to the bridge checks. It then appends the results of the Node.js, bridge, package-file and
 * registry checks in that order. The installation and script checks read HKEY_LOCAL_MACHINE under
 * both the Wow6432Node and the native SOFTWARE roots.
 */
using System;
using System.Collections.Generic;
using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Helpers;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Text;

namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Model
{
	internal class TestService : NotifyPropertyChanged
	{
		#region Fields

		/// <summary>
		/// Only ever replaced as a whole through the TestElements setter, never changed in place,
		/// so a reader sees either the previous list or the new one.
		/// </summary>
		private IEnumerable<TestElement> _testElements;
		/// <summary>
		/// Each TestService instance has its own worker, so only its own tests run on it.
		/// </summary>
		private readonly BackgroundWorker _worker = new BackgroundWorker();

		#endregion

		/// <summary>
		/// TestService instance constructor
		/// </summary>
		public TestService()
		{
			_worker.WorkerSupportsCancellation = true;
			// The worker thread runs the whole of RunTests, so the first result list is set off
			// the thread that created the service.
			_worker.DoWork += (sender, e) => this.RunTests();

			// If the worker is already busy, no second background run starts here.
			if (!_worker.IsBusy)
			{
				_worker.RunWorkerAsync();
			}
		}

		#region Getter/Setter

		public IEnumerable<TestElement> TestElements
		{
			get => this._testElements;

			set
			{
				_testElements = value;
				// The view model compares against this exact string, so renaming the property
				// means changing the string in both places.
				base.RaisePropertyChanged("TestElements");
			}
		}

		#endregion

		#region Methods

		public void RunTests()
		{
			// A check that throws ends the run; its error is shown as a failed test, whether the run
			// is the first one or comes from "Start test".
			try
			{
				// Both lists are fetched once per run and handed to the bridge checks; the boolean
				// argument is the only difference between the two calls.
				IEnumerable<IActiveConnectionData> currentUserLocalServers = ConnectionHelper.ConnectionHelper.RetrieveLocalServers(true);
				IEnumerable<IActiveConnectionData> allLocalServers = ConnectionHelper.ConnectionHelper.RetrieveLocalServers(false);

				// The order of the AddRange calls sets the order of results within each group of
				// the report.
				List<TestElement> list = new List<TestElement>();
				list.AddRange(CheckNodeJs());
				list.AddRange(CheckBridge(currentUserLocalServers));
				list.AddRange(CheckBridgeRunningInstances(currentUserLocalServers, allLocalServers));
				list.AddRange(CheckBridgeFilesPackage());
				list.AddRange(CheckRegistryScriptKeys());

				TestElements = list;
			}
			catch (Exception ex)
			{
				// Results already gathered in list are dropped, and the report shows only this one
				// failing element carrying the exception message.
				TestElements = new[] { new TestElement(ex.Message, false) };
			}
		}

		private IEnumerable<TestElement> CheckNodeJs()
		{
			List<TestElement> list = new List<TestElement>();

			// Matches by substring of an uninstall entry's display name, so any product whose
			// DisplayName contains "Node.js" counts as installed.
			bool isApplicationInstalled = CheckApplicationIsInstalled("Node.js");

			if (!isApplicationInstalled)
			{
				list.Add(new TestElement("Node.js is not installed. --> Download and install the setup from https://nodejs.org/", false));
			}
			else
			{
				// Counts as running if any process named node exists on the machine, whatever
				// started it.
				bool isApplicationRun = System.Diagnostics.Process.GetProcessesByName("node").Any();
				string message = isApplicationRun ? "Node.js is installed and running" : "Node.js is installed but not running";
				list.Add(new TestElement(message, isApplicationRun));
			}

			return list;
		}

		private IEnumerable<TestElement> CheckBridge(IEnumerable<IActiveConnectionData> currentUserLocalServers)
		{
			List<TestElement> list = new List<TestElement>();

			bool isApplicationInstalled = CheckApplicationIsInstalled("SmartScripting Bridge");

			if (!isApplicationInstalled)
			{
				list.Add(new TestElement("SmartScripting Bridge is not installed", false));
			}
			else
			{
				// The bridge counts as running when at least one entry in the current-user list is
				// flagged IsLocalServer.
				bool isApplicationRun = currentUserLocalServers.Any(s => s.IsLocalServer);

				if (!isApplicationRun)
				{
					list.Add(new TestElement("SmartScripting Bridge is installed but is not running --> Execute 'Local Server Launcher.exe'", false));
				}
				else
				{
					list.Add(new TestElement("SmartScripting Bridge is installed and running", true));
				}
			}
			return list;
		}

		private IList<TestElement> CheckBridgeRunningInstances(IEnumerable<IActiveConnectionData> currentUserLocalServers, IEnumerable<IActiveConnectionData> allLocalServers)
		{
			List<TestElement> list = new List<TestElement>();

			// This failure is added independently of the block below, so an empty current-user
			// list alongside other owners' entries yields both this failure and the instance
			// lines.
			if (!currentUserLocalServers.Any())
			{
				list.Add(new TestElement("None SmartScripting Bridge instance is running for current user", false));
			}

			// Tests for any entry at all, so a list holding only entries without IsLocalServer
			// still reports a count of 0.
			if (allLocalServers.Any())
			{
				// Distinct ports of local-server entries, halved with integer division: ports
				// 8080, 8081, 9000 and 9001 give 2, and three distinct ports give 1.
				int serversCount = allLocalServers.Where(s => s.IsLocalServer).Select(s => s.LocalAddressPort).Distinct().Count() / 2;
				list.Add(new TestElement(string.Format("SmartScripting Bridge running instance(s): {0}", serversCount), true));

				// One report line per distinct owner value, including a null or empty owner when
				// such an entry exists.
				IEnumerable<string> owners = allLocalServers.Where(s => s.IsLocalServer).Select(s => s.ProcessOwner).Distinct();
				foreach (string owner in owners)
				{
					IEnumerable<int> localServerPorts = allLocalServers.Where(s => s.IsLocalServer && s.ProcessOwner == owner).Select(s => s.LocalAddressPort).Distinct();
					// Same halving as the total, applied to this owner's distinct ports only.
					int instancesCount = localServerPorts.Count() / 2;
					string localServerPortsAsString = FormatIntoString(localServerPorts);

					// A closed connection left on a server port (TIME_WAIT, process id 0) has no owner to decrypt.
					string ownerDecrypted = string.IsNullOrEmpty(owner) ? owner : EncryptionHelper.Decrypt(owner);
					// The decrypted owner is shown next to the raw stored value.
					list.Add(new TestElement(string.Format("SmartScripting Bridge for {0} ({1}): instance(s) {2} - ports {3} ", ownerDecrypted, owner, instancesCount, localServerPortsAsString), true));
				}
			}
			return list;
		}

		private IEnumerable<TestElement> CheckBridgeFilesPackage()
		{
			List<TestElement> list = new List<TestElement>();
			// Keys are the labels shown in the report and values the names looked up relative to
			// the current working directory; each entry yields one pass or fail element.
			Dictionary<string, string> testItems = new Dictionary<string, string>()
			{
				{ "cert directory", @"cert" },
				{ "Certificate_Installation directory", @"Certificate_Installation" },
				{ "node_modules directory", @"node_modules" },
				{ "Authorization Checker file", @"Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker.exe" },
				{ "Connection Helper file", @"Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper.dll" },
				{ "Local Server Launcher file", @"Local Server Launcher.exe" },
				{ "Log4js configuration file", @"log4js.json" },
				{ "Log4net configuration file", @"log4net.config" },
				{ "Local Server script file", @"multiserver.js" },
				{ "Local Server configuration file", @"multiserver.conf.json" },
			};

			foreach (KeyValuePair<string, string> item in testItems)
			{
				// Example: a missing log4js.json gives the failed line "Log4js configuration file
				// is not into the package folder".
				list.Add(new TestElement(item.Key, "is into the package folder", "is not into the package folder", FileOrDirectoryExists(item.Value)));
			}

			return list;
		}

		private List<TestElement> CheckRegistryScriptKeys()
		{
			List<TestElement> list = new List<TestElement>();

			IList<string> scriptWellConfigured, scriptNotWellConfigured;
			RetrieveScriptsFromRegistry(out scriptWellConfigured, out scriptNotWellConfigured);

			// Only when both lists are empty is a single failure reported; otherwise exactly two
			// elements are added.
			if (!scriptWellConfigured.Any() && !scriptNotWellConfigured.Any())
			{
				list.Add(new TestElement("No script installed into the registry", false));
			}
			else
			{
				// Passes when at least one script is well configured, listing them as for example
				// "A, B"; otherwise the text reads "none".
				list.Add(new TestElement("Script installed into the registry well configurated:", FormatIntoString(scriptWellConfigured), "none", scriptWellConfigured.Any()));
				// Inverted test: passes only when no invalid script exists, showing "none"; a
				// failure lists the invalid subkey names.
				list.Add(new TestElement("Script installed into the registry invalid:", "none", FormatIntoString(scriptNotWellConfigured), !scriptNotWellConfigured.Any()));
			}

			return list;
		}

		private void RetrieveScriptsFromRegistry(out IList<string> scriptWellConfigured, out IList<string> scriptNotWellConfigured)
		{
			scriptWellConfigured = new List<string>();
			scriptNotWellConfigured = new List<string>();

			// The relative path comes from the local-server configuration and is appended under
			// each root below.
			string localServerRegistryPath = ConnectionHelper.ConnectionHelper.GetLocalServerConfiguration().RegistryPath;

			// Both the redirected 32-bit root and the native root are searched, so a script
			// registered under both is listed twice.
			string[] systemWowKeys = { @"SOFTWARE\Wow6432Node", @"SOFTWARE" };
			foreach (string systemWowKey in systemWowKeys)
			{
				// Path.Combine joins with a backslash on Windows, which is also the registry path
				// separator.
				string registryPath = Path.Combine(systemWowKey, localServerRegistryPath);
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath))
				{
					if (registryKey != null)
					{
						string[] subKeyNames = registryKey.GetSubKeyNames();
						foreach (string subKeyName in subKeyNames)
						{
							string childContextRegistryPath = Path.Combine(registryPath, subKeyName);
							using (RegistryKey childContextRegistryKey = Registry.LocalMachine.OpenSubKey(childContextRegistryPath))
							{
								if (childContextRegistryKey != null)
								{
									string path = childContextRegistryKey.GetValue("Path") as string;
									string version = childContextRegistryKey.GetValue("Version") as string;

									// A subkey is well configured only when Path and Version are
									// both non-empty strings; a missing value, or one of another
									// type for which the as cast yields null, makes it invalid.
									if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(version))
									{
										scriptNotWellConfigured.Add(subKeyName);
									}
									else
									{
										scriptWellConfigured.Add(subKeyName);
									}
								}
							}
						}
					}
				}
			}
		}

		private bool CheckApplicationIsInstalled(string applicationName)
		{
			// The same two roots as the script search, so installs recorded in either registry
			// view are found.
			string[] systemWow64 = { @"SOFTWARE\Wow6432Node", @"SOFTWARE" };
			foreach (string wow64 in systemWow64)
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Path.Combine(wow64, @"Microsoft\Windows\CurrentVersion\Uninstall")))
				{
					if (key != null)
					{
						foreach (string name in key.GetSubKeyNames())
						{
							using (RegistryKey application = key.OpenSubKey(name))
							{
								if (application != null)
								{
									string displayName = application.GetValue("DisplayName") as string;

									// String.Contains is an ordinal, case-sensitive test; the
									// first matching entry ends the whole search with true.
									if (!string.IsNullOrEmpty(displayName) && displayName.Contains(applicationName))
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			// Reached when no uninstall entry matches under either root, including when both roots
			// are absent.
			return false;
		}

		private bool FileOrDirectoryExists(string name)
		{
			// Relative names resolve against the process's current working directory, so the
			// result depends on where the inspector was started.
			return Directory.Exists(name) || File.Exists(name);
		}

		private string FormatIntoString(IEnumerable<string> values)
		{
			// Empty input returns an empty string, never a dangling separator.
			string result = string.Empty;
			if (values.Any())
			{
				StringBuilder stringBuilder = new StringBuilder();
				values.ToList().ForEach(s => stringBuilder.Append(s + ", "));
                result = stringBuilder.ToString();
				// Every value was followed by ", ", so for ["A", "B"] the builder holds "A, B, "
				// and dropping the last two characters leaves "A, B".
				result = result.Remove(result.Length - 2);
			}
			return result;
		}

		/// <summary>
		/// Same joining as the string overload, used for port lists such as 8080 and 8081 giving
		/// "8080, 8081".
		/// </summary>
		private string FormatIntoString(IEnumerable<int> values)
		{
			string result = string.Empty;
			if (values.Any())
			{
				StringBuilder stringBuilder = new StringBuilder();
				values.ToList().ForEach(s => stringBuilder.Append(s + ", "));
				result = stringBuilder.ToString();
				result = result.Remove(result.Length - 2);
			}
			return result;
		}

		#endregion
	}
}
