namespace ZendaNia.BaseClasses
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Command that runs an action with the command parameter; it can always execute.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly Action<object> _action;

        public CommandHandler(Action<object> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action(parameter);
        }
    }
}
