using System;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.Commands
{
    /// <summary>
    /// Command that passes its parameter to an action. Without a canExecute it can always run.
    /// </summary>
    class RelayCommand : ICommand
    {
        protected readonly Action<object> execute;
        protected readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Nothing here changes whether a command can run, so the event is never raised.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
