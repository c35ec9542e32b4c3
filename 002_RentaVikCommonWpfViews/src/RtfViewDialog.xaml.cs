/*
 * Shows a FlowDocument in a window with a caller-chosen title, button captions and optional size,
 * and reports the user's choice through DialogResult.
 */
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for RtfViewDialog.xaml
    /// </summary>
    public partial class RtfViewDialog : Window
    {
        public RtfViewDialog(FlowDocument document, string title, string okBtnText = "Ok", string cancelBtnText = "Cancel", int width = -1, int height = -1)
        {
            InitializeComponent();
            Title = title;
            btnOkTextBlock.Text = okBtnText;
            btnCancelTextBlock.Text = cancelBtnText;

            rtfViewer.Document = document;

            // A width or height of zero or less, including the -1 defaults, keeps the size set in
            // the XAML.
            if (width > 0) this.Width = width;
            if (height > 0) this.Height = height;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // In a window opened with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
