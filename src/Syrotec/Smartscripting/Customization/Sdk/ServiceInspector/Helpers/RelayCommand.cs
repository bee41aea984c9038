using System;
using System.Windows.Input;

namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Helpers
{
	#region using

	

	#endregion

	/// <summary>
	/// A command whose sole purpose is to 
	/// relay its functionality to other objects by invoking delegates. The
	/// default return value for the CanExecute method is 'true'.
	/// </summary>
	internal class RelayCommand : ICommand
	{
		/// <summary>
		/// Both delegates are fixed at construction; only the execute delegate is required.
		/// </summary>
		readonly Action<object> _execute;
		readonly Predicate<object> _canExecute;

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand"/>.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
		public RelayCommand(Action<object> execute) : this(execute, null)
		{

		}

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand"/>. 
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		/// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			// A command with nothing to run is rejected at once rather than failing later at
			// Execute.
			if (execute == null)
				throw new ArgumentNullException("execute");

			_execute = execute;
			_canExecute = canExecute;
		}

		#region ICommand Members

		/// <summary>
		/// Defines the method that determines whether the command
		/// can execute in its current state.
		/// </summary>
		/// <param name="parameter">An object used as a command parameter. This parameter is ignored by some implementations.</param>
		/// <returns>
		///   <languageKeyword>true</languageKeyword> if the command can execute; otherwise, <languageKeyword>false</languageKeyword>.
		/// </returns>
		public bool CanExecute(object parameter)
		{
			// With no predicate the command is always enabled.
			return _canExecute == null ? true : _canExecute(parameter);
		}

		/// <summary>
		/// Occurs when changes occur that affect whether
		/// or not the command should execute.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			// Subscriptions are handed to WPF's CommandManager, so CanExecute is asked again
			// whenever WPF suggests a requery, not only when this command changes.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		/// <summary>
		/// Defines the method to be called when the command is invoked.
		/// </summary>
		/// <param name="parameter">An object used as a command parameter. This parameter is ignored by some implementations.</param>
		public void Execute(object parameter)
		{
			// The parameter is passed through untouched.
			_execute(parameter);
		}

		#endregion //ICommand Members
	}
}
