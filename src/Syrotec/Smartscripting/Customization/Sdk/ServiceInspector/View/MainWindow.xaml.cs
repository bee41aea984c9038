/*
 * Builds the window's controls and sets the inspector view model as binding source; an exception
 * from either step is shown in a message box instead of propagating.
 */
namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.View
{
	using System.Windows;

	using Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.ViewModel;
	using System;

	/// <summary>
	/// Main window
	/// </summary>
	public partial class MainWindow
	{
		/// <summary>
		/// MainWindow instance constructor
		/// </summary>
		public MainWindow()
		{
			try
			{
				this.InitializeComponent();
				this.DataContext = new ServiceInspectorViewModel();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
	}
}
