using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// The main window (missing from the first commit, written for MainWindowVM): it creates the
    /// shared view models that the views and MainWindowVM reach through their static instances,
    /// then MainWindowVM, which hooks this window's Loaded and Closing events.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow instance;

        public MainWindow()
        {
            instance = this;
            new GlobalDataVM();
            new ConfigurationViewSharedVM();
            new SettingsPaneSharedVM();
            new SettingsPaneVM();
            new ProgrammingPaneVM();
            InitializeComponent();
            DataContext = new MainWindowVM();
        }

        public void ChangeIcon(Bitmap icon)
        {
            Icon = Imaging.CreateBitmapSourceFromHBitmap(icon.GetHbitmap(), System.IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
