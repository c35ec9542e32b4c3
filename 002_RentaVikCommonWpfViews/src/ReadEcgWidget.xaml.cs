namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Logica di interazione per ReadEcgWidget.xaml
    /// </summary>
    public partial class ReadEcgWidget : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML markup; this control holds no logic.
        /// </summary>
        public ReadEcgWidget()
        {
            InitializeComponent();
        }
    }
}
