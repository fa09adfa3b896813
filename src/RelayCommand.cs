/*
 * ICommand that forwards Execute to a stored action and always reports itself executable;
 * CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;

namespace MSP430BSL
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _action;

        public RelayCommand(Action<object> action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Null parameters are dropped, so clearing a selection never invokes the action.
            if (parameter != null)
            {
                _action.Invoke(parameter);
            }
        }
    }
}
