/*
 * Code-behind for the short-address view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DalteLio.Views
{
    public partial class DaliShortAddressView : UserControl
    {
        public DaliShortAddressView()
        {
            InitializeComponent();
        }
    }
}
