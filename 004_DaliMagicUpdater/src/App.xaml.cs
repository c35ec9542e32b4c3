using System.Windows;

namespace DaliMagicUpdater
{
    /// <summary>
    /// The updater app: shows the main window, which holds the MainViewModel.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
