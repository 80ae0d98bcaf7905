using System;
using System.Windows;
using System.Windows.Input;

namespace milador.core
{
    /// <summary>
    /// ICommand that delegates to an execute action and an optional can-execute function. WPF
    /// re-queries CanExecute on CommandManager.RequerySuggested; RaiseCanExecuteChanged forces it.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        private EventHandler _canExecuteChanged;

        /// <summary>
        /// Shows an exception thrown by an execute action. While it is null, the exception
        /// propagates to the caller of Execute.
        /// </summary>
        public static IShowMessageBox ShowMessageBoxProvider { get; set; }

        /// <summary>
        /// A command that can always execute.
        /// </summary>
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
                _canExecuteChanged += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
                _canExecuteChanged -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Runs the action. An exception is shown as an error box when a provider is installed,
        /// otherwise rethrown.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                _execute(parameter);
            }
            catch (Exception exc)
            {
                IShowMessageBox provider = ShowMessageBoxProvider;
                if (provider == null)
                    throw;
                provider.ShowError(exc.Message);
            }
        }

        /// <summary>
        /// Tells the bound controls to ask CanExecute again. Raised on the UI thread; a call from
        /// another thread is posted there.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            Application app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(RaiseCanExecuteChanged));
                return;
            }
            EventHandler handler = _canExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
