using System.ComponentModel;

namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Helpers
{
	/// <summary>
	/// Base class of the model and view model: raises PropertyChanged for a property name.
	/// </summary>
	internal class NotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
