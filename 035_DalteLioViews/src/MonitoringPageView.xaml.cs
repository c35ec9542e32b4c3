/*
 * Code-behind for the monitoring page view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DalteLio.Views
{
    public partial class MonitoringPageView : UserControl
    {
        public MonitoringPageView()
        {
            InitializeComponent();
        }
    }
}
