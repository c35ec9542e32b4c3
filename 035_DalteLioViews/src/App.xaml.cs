using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace DalteLio.Views
{
    /// <summary>
    /// The DalteLio app: a start with a file while DalteLio already runs hands the file to the
    /// running one through the pipe MainWindowVM listens on, and ends. Otherwise it takes the
    /// language saved in the settings ("--": the system's) and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length > 0)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", "RentaVik_pipe_connection_234928347923847", PipeDirection.InOut, PipeOptions.CurrentUserOnly))
                    {
                        pipe.Connect(500);
                        using (var writer = new StreamWriter(pipe))
                            writer.WriteLine(e.Args[0]);
                    }
                    Shutdown();
                    return;
                }
                catch (Exception)
                {
                    // No DalteLio runs (or it does not answer): this one opens the file itself.
                }
            }
            string language = DalteLio.Properties.Settings.Default.OptionsLanguage;
            if (language != "--")
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo(language);
            new MainWindow().Show();
        }
    }
}
