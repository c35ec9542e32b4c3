/*
 * Runs the asynchronous ExecuteAsync through ICommand's synchronous Execute by awaiting it inside
 * an async void override.
 */
using System.Threading.Tasks;

namespace DaliMagicUpdater.Commands
{
    public abstract class AsyncCommandBase : CommandBase, IAsyncCommand
    {
        public abstract Task ExecuteAsync(object parameter);

        public override async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }
    }
}
