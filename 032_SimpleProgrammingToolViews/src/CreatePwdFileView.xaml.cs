/*
 * Code-behind for a dialog that writes a password file. Keystroke filters keep the password text
 * boxes to digits. The save handler reads the values through the static CreatePwdFileVM.instance
 * and rejects input that has binding validation errors or a zero result. It then asks for a target
 * path and stores the type and hex password as XML in an encrypted entry of the chosen file.
 * DialogResult reports success or cancel to the code that opened the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Languages.Resources;
using RentaVik.CommonWpf;
using RentaVik.Importers;
using RentaVik.XmlData;
using VM = SimpleProgrammingTool.Views.CreatePwdFileVM;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// Interaction logic for CreatePwdFileView.xaml
    /// </summary>
    public partial class CreatePwdFileView : Window
    {
        public CreatePwdFileView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any composition other than a single digit character is rejected, including pasted or
            // multi-character text.
            if (e.Text.Length != 1 || !char.IsDigit(e.Text, 0))
            {
                e.Handled = true;
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked here because a WPF TextBox does not deliver it through
            // PreviewTextInput.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private bool HasPasswordError()
        {
            IEnumerable<TextBox> textBoxes;
            // Only the boxes of the active mode are checked, so errors in the hidden set do not
            // block saving.
            if(VM.instance.IsMasterKey)
            {
                textBoxes = LogicalTreeHelper.GetChildren(passwordTextsContainer).OfType<TextBox>();
            }
            else
            {
                textBoxes = LogicalTreeHelper.GetChildren(passwordTextsContainerOem).OfType<TextBox>();
            }
            return textBoxes.Any(o => Validation.GetHasError(o));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasPasswordError())
            {
                CommonWpfUtils.ErrorBox(LangStrings.tErrorPasswordValue);
                return;
            }

            // Zero is refused in both modes.
            if(VM.instance.PasswordUint == 0)
            {
                CommonWpfUtils.ErrorBox(LangStrings.tPasswordNotZero);
                return;
            }

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.FileName = VM.instance.IsMasterKey ? "MasterPwd" : "OemKey";
            saveFileDialog.Filter = "Password File (*.midevia)|*.midevia|All Files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PasswordStorage passwordData = new PasswordStorage();
                if(VM.instance.IsMasterKey)
                {
                    passwordData.Type = "Master";
                }
                else
                {
                    passwordData.Type = "Oem";
                }
                // Written as 0x followed by eight lowercase hex digits; for example, 43981 becomes
                // 0x0000abcd.
                passwordData.Password = "0x" + VM.instance.PasswordUint.ToString("x8");

                // The file at the chosen path is created first, and password.dat is then written
                // into it with the XML text.
                selvolix_decoder.CreateZipFile(saveFileDialog.FileName);
                selvolix_decoder.UpdateFileAndEncryptInSelvolix(saveFileDialog.FileName, "password.dat", passwordData.ToXmlText());

                // This closes a window opened with ShowDialog. If the save dialog is cancelled,
                // this line is skipped and the window stays open.
                this.DialogResult = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
