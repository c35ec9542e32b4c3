using System.Windows;
using System.Windows.Controls;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Logica di interazione per ReportView.xaml
    /// </summary>
    public partial class ReportView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML markup; bindings come from the view model.
        /// </summary>
        public ReportView()
        {
            InitializeComponent();
        }
    }
}
