using System.Windows;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// The Simple Programming Tool app: shows the main window.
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
