/*
 * A dialog that asks for a new name. OK accepts the trimmed text only if it is made of letters and
 * digits and is no longer than 50 characters. It then stores the text in PiName and closes with
 * true. Otherwise an error box is shown and the dialog stays open.
 */
using Languages.Resources;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for PiRenameDialog.xaml
    /// </summary>
    public partial class PiRenameDialog : Window
    {
        public string PiName;

        public PiRenameDialog()
        {
            InitializeComponent();
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {

            // All returns true for an empty sequence, so empty or blank input passes both checks
            // and PiName becomes an empty string. Inner spaces and punctuation are rejected.
            if (!txtName.Text.Trim().All((c) => { return char.IsLetterOrDigit(c); }))
            {
                MessageBox.Show(LangStrings.dRenamePiDialogInvalidChar, LangStrings.dTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (txtName.Text.Trim().Length > 50)
            {
                MessageBox.Show(LangStrings.dRenamePiDialogStringTooLong, LangStrings.dTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            PiName = txtName.Text.Trim();
            this.DialogResult = true;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
