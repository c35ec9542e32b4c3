using System;
using System.Windows.Input;

namespace RentaVik.CommonWpf
{
    /// <summary>
    /// A command that runs the given action with the command parameter; it can always execute.
    /// </summary>
    public class EasyCommand : ICommand
    {
        private readonly Action<object> execute;

        public EasyCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }

    /// <summary>
    /// A command that hands the command parameter to the action, and asks the predicate whether it can execute.
    /// </summary>
    public class EasyCommandObjectParameter : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public EasyCommandObjectParameter(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }

    /// <summary>
    /// As EasyCommandObjectParameter, with the command parameter handed on as a T.
    /// </summary>
    public class EasyCommandParameter<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Predicate<object> canExecute;

        public EasyCommandParameter(Action<T> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute((T)parameter);
    }
}
