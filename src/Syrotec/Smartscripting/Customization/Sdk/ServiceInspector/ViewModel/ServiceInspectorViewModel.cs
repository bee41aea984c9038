/*
 * Connects the main window to a TestService: it creates the service, which begins its first run
 * straight away, and rebuilds two bound texts and a colour whenever the service replaces its
 * TestElements list. The start command reruns the checks directly, and the same change handler
 * turns each new list into the report.
 */
namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.ViewModel
{
	using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Helpers;
	using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Model;
	using System.ComponentModel;
	using System.Linq;
	using System.Text;
	using System.Windows.Media;

	/// <summary>
	/// ServiceInspector MainWindow viewModel
	/// </summary>
	internal class ServiceInspectorViewModel : NotifyPropertyChanged
	{
		#region Fields

		private readonly TestService _testService;

		private string _testElementResultStatusText;
		private string _testElementResultValuesText;
		private Brush _testElementResultStatusColor;

		#endregion

		#region Constructor

		/// <summary>
		/// ServiceInspector MainWindow viewModel instance constructor
		/// </summary>
		public ServiceInspectorViewModel()
		{
			_testService = new TestService();
			// Every result list, from the first run or a rerun, reaches the window only through
			// this handler.
			_testService.PropertyChanged += this.TestServicePropertyChanged;
			// No canExecute predicate is passed, so the command is always enabled.
			this.StartTestCommand = new RelayCommand(StartTestCommandLogic);
		}

		#endregion

		#region Getter/Setter
		
		public RelayCommand StartTestCommand { get; set; }

		public string TestElementResultStatusText
		{
			get { return _testElementResultStatusText; }

			set
			{
				_testElementResultStatusText = value;
				this.RaisePropertyChanged("TestElementResultStatusText");
			}
		}

		public string TestElementResultValuesText
		{
			get { return _testElementResultValuesText; }

			set
			{
				_testElementResultValuesText = value;
				this.RaisePropertyChanged("TestElementResultValuesText");
			}
		}

		public Brush TestElementResultStatusColor
		{
			get { return _testElementResultStatusColor; }

			set
			{
				_testElementResultStatusColor = value;
				this.RaisePropertyChanged("TestElementResultStatusColor");
			}
		}

		#endregion 

		#region EventManagement

		private void StartTestCommandLogic(object obj)
		{
			// Runs on the thread that invokes the command, not on the service's worker, and
			// returns only after every check finishes.
			_testService.RunTests();
		}

		private void TestServicePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			TestService testService = sender as TestService;
			// Other property names are ignored; only a replaced result list rebuilds the report.
			if (testService != null && e.PropertyName == "TestElements")
			{
				string pass = "PASS";
				string fail = "FAIL";
				string testPassed = "TEST PASSED";
				string testFailed = "TEST FAILED";
				StringBuilder sb = new StringBuilder();

				// A deferred query, evaluated again by Count, the loop and both Any calls over the
				// same TestElements.
				var failedElements = testService.TestElements.Where(t => !t.Status);
				// Example: one failed and three passed checks give "TEST FAILED: 1", one "# "
				// line, a blank line, then "TEST PASSED: 3" with three "# " lines.
				sb.AppendLine(string.Format("{0}: {1}", testFailed, failedElements.Count()));
				foreach (TestElement element in failedElements)
				{
					sb.AppendLine(string.Format("# {0}", element.Description));
				}
				sb.AppendLine();

				var passedElements = testService.TestElements.Where(t => t.Status);
				sb.AppendLine(string.Format("{0}: {1}", testPassed, passedElements.Count()));
				foreach (TestElement element in passedElements)
				{
					sb.AppendLine(string.Format("# {0}", element.Description));
				}

				// One failed element is enough for FAIL in red; an empty list gives PASS in green
				// with both counts 0.
				this.TestElementResultStatusText = failedElements.Any() ? fail : pass;
				this.TestElementResultStatusColor = failedElements.Any() ? Brushes.Red : Brushes.LimeGreen;
				this.TestElementResultValuesText = sb.ToString();
			}
		}

		#endregion
	}
}
