/*
 * Wraps an action and an optional predicate as a WPF command. With no predicate, CanExecute is
 * always true, and change notification is routed to CommandManager.RequerySuggested, so the UI
 * re-queries on input events instead of waiting for the command to raise anything.
 */
using System;
using System.Windows.Input;

namespace LantaDor
{
    class CommandButton : ICommand
    {
        private readonly Action<object> _execute;

        private readonly Func<object, bool> _canExecute;

        public CommandButton(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Handlers are attached to a static event, so this object never raises
                // CanExecuteChanged itself.
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }
    }
}
