/*
 * Code-behind for the about pane. The constructor builds the XAML content and stores itself in the
 * static instance field. Hyperlink clicks open their absolute URI through the shell.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using RentaVik.CommonHw;
using RentaVik.Importers;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for AboutPane.xaml
    /// </summary>
    public partial class AboutPane : UserControl
    {
        public static AboutPane instance;
        public static long lastTime = -1;
        public AboutPane()
        {
            InitializeComponent();
            instance = this;
        }
        public static System.Collections.Generic.Queue<Key> keyPress;

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the operating system open the URI with its default handler
            // instead of treating it as a program path.
            ProcessStartInfo ps = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
            Process.Start(ps);
        }
    }
}
