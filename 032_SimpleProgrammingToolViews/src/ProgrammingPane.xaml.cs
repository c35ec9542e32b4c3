/*
 * WPF user control that publishes its latest instance through a static field, reports validation
 * errors on the programming-size box, and lets only single digits into its text boxes.
 */
using RentaVik.XmlData;
using RentaVik.Common;
using RentaVik;
using System.Windows.Controls;
using SimpleProgrammingTool.Views;
using Syrovio.Encryptor;
using System.Windows.Input;

namespace SimpleProgrammingTool.Views
{
    public partial class ProgrammingPane : UserControl
    {

        public static ProgrammingPane instance;

       public ProgrammingPane()
        {
            InitializeComponent();
            // Each construction overwrites instance, so it always points to the most recently
            // created pane.
            instance = this;
        }

        public bool hasBoxSizeErrors()
        {
            // A disabled box counts as error-free even if validation flags it.
            if(BoxProgrammingSize.IsEnabled && Validation.GetHasError(BoxProgrammingSize))
            {
                return true;
            }
            
            return false;
        
        }
    
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length != 1 || !char.IsDigit(e.Text, 0))
                e.Handled = true;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked at key level, separately from the digit filter.
            if (e.Key == Key.Space)
                e.Handled = true;
        }

    }

}
