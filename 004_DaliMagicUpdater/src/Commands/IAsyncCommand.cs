/*
 * A command whose work can also be awaited as a task.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace DaliMagicUpdater.Commands
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }
}
