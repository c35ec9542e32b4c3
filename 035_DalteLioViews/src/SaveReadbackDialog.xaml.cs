/*
 * A modal window that shows device GTIN, firmware and hardware text and records which of its
 * buttons the user pressed. Each click handler stores a SaveReadbackAction in UserAction and sets
 * DialogResult, which closes a window opened with ShowDialog, so the caller reads UserAction once
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;



namespace DalteLio.Views
{
    /// <summary>
    /// Interaction logic for SaveReadbackDialog.xaml
    /// </summary>
    public partial class SaveReadbackDialog : Window
    {
        /// <summary>
        /// Stays None when the window is closed without a button, because only the constructor and
        /// the click handlers assign it.
        /// </summary>
        public SaveReadbackAction UserAction;

        public string DeviceGtin
        {
            get { return txtDeviceGtin.Text; }
            set { txtDeviceGtin.Text = value; }
        }

        public string DeviceFwMajor
        {
            get { return txtDeviceFw.Text; }
            set { txtDeviceFw.Text = value; }
        }

        public string DeviceHwMajor
        {
            get { return txtDeviceHw.Text; }
            set { txtDeviceHw.Text = value;}
        }

        /// <summary>
        /// Writes straight to the control, so it works only after the constructor has run
        /// InitializeComponent.
        /// </summary>
        public bool LocalEnable
        {
            get { return btnLocal.IsEnabled; }
            set { btnLocal.IsEnabled = value;}
        }
        private void OpenButtonClick(object sender, RoutedEventArgs e)
        {
            UserAction = SaveReadbackAction.Open;
            DialogResult = true;
        }

        private void OpenLocalButtonClick(object sender, RoutedEventArgs e)
        {
            UserAction = SaveReadbackAction.OpenLocal;
            DialogResult = true;
        }
        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            UserAction = SaveReadbackAction.Save;
            DialogResult = true;
        }
        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            UserAction = SaveReadbackAction.Cancel;
            // ShowDialog returns false here just as it does on a plain close; UserAction tells the
            // two apart, Cancel versus None.
            DialogResult = false;
        }

        public SaveReadbackDialog()
        {
            this.UserAction = SaveReadbackAction.None;
            this.InitializeComponent();
        }

        private void PasteButtonClick(object sender, RoutedEventArgs e)
        {
            UserAction = SaveReadbackAction.Paste;
            DialogResult = true;
        }
    }
}
