/*
 * A modal notice window whose only action, OK, closes it and makes ShowDialog return true.
 */
using Languages.Resources;
using System.Windows;
using System.Windows.Controls;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for BetaWindow.xaml
    /// </summary>
    public partial class BetaWindow : Window
    {
        public BetaWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
