using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DalteLio.Views
{
    /// <summary>
    /// The main window (missing from the first commit, written for MainWindowVM): it creates
    /// MainWindowVM first, which hooks this window's Loaded, Closing and Drop events and makes the
    /// GlobalDataVM and SettingsPaneSharedVM that every view shares, then the other view models
    /// that the views reach through their static instances.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow instance;

        public MainWindow()
        {
            instance = this;
            var mainVM = new MainWindowVM();
            new SettingsPaneVM();
            new ProgrammingPaneVM();
            new MonitoringPageVM();
            new DaliShortAddressVM();
            new SummaryViewVM();
            InitializeComponent();
            summaryView.DataContext = SummaryViewVM.instance;
            // The report view's model exists now, so the logging options can be applied to it.
            SettingsPaneVM.instance.InitializeSettings();
            DataContext = mainVM;
        }

        public void ChangeIcon(Bitmap icon)
        {
            Icon = Imaging.CreateBitmapSourceFromHBitmap(icon.GetHbitmap(), System.IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
