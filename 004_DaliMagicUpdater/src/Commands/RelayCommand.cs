using System;

namespace DaliMagicUpdater.Commands
{
    /// <summary>
    /// Runs the given action; always executable. Buttons are enabled through the view model's
    /// IsReadyFor... properties instead.
    /// </summary>
    public class RelayCommand : CommandBase
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// Runs the given action with the command parameter, cast to T.
    /// </summary>
    public class RelayCommand<T> : CommandBase
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
