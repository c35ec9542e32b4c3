/*
 * Code-behind for a message dialog that exposes its XAML-declared data context as VM and sets a
 * true dialog result when closed.
 */
using System.Windows;

namespace DalteLio.Views
{
    /// <summary>
    /// Interaction logic for FamilyProgrammingMessagesView.xaml
    /// </summary>
    public partial class FamilyProgrammingMessagesView : Window
    {
        public FamilyProgrammingMessagesVM VM;

        public FamilyProgrammingMessagesView()
        {
            InitializeComponent();
            VM = (FamilyProgrammingMessagesVM)DataContext;
        }

        private void CloseDialogClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
