using System.Windows;

namespace DalteLio.Views
{
    /// <summary>
    /// The DalteLio app: shows the main window.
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
