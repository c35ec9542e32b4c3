/*
 * Base for commands whose enabled state is refreshed through WPF's CommandManager. Subscribers to
 * CanExecuteChanged are attached to CommandManager.RequerySuggested, so any requery re-evaluates
 * every command. Derived commands call OnCanExecuteChanged to force that requery from any thread.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DaliMagicUpdater.Commands
{
    public abstract class CommandBase : ObservableObject, ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public abstract bool CanExecute(object parameter);
        public abstract void Execute(object parameter);

        protected void OnCanExecuteChanged()
        {
            InvalidateCommandStates();
        }

        private static void InvalidateCommandStates()
        {
            if (Application.Current != null)
            {
                Dispatcher uiDispatcher = Application.Current.Dispatcher;
                // When called off the UI thread, the requery is queued on the dispatcher and the
                // method returns at once. Otherwise, or when there is no Application, it runs
                // directly.
                if (uiDispatcher != null && !uiDispatcher.CheckAccess())
                {
                    uiDispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        (Action)CommandManager.InvalidateRequerySuggested
                        );
                    return;
                }
            }
            CommandManager.InvalidateRequerySuggested();
        }

    }
}
