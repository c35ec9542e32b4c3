/*
 * Shows log messages in a window that hides instead of closing. Messages from any thread are
 * marshalled to the UI dispatcher and handed to the shared LogDlgVM instance, and selected entries
 * can be copied to the clipboard as display text or in file format.
 */
using System;

namespace RentaVik.Logger.Views
{
    public partial class LogDlg
    {
        public event Action? ClosedPressedEvent;

        public LogDlg()
        {
            InitializeComponent();
        }

        public void AddMessage(LoggerMessage newMessage)
        {
            // Invoke runs synchronously on the UI thread, so worker-thread callers block until the
            // view model adds the message; exceptions are dropped.
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                try
                {
                    LogDlgVM.instance.AddMessage(newMessage);
                }
                catch
                {

                }
            });
        }

        public void CloseWin()
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // do not close closeable
            if (ClosedPressedEvent != null)
            {
                ClosedPressedEvent.Invoke();
            }
            // Cancelling every close keeps the window alive; the owner learns of the request only
            // through ClosedPressedEvent.
            e.Cancel = true;
        }

        private void CopyToClipboard(bool useCsv)
        {
            try
            {
                // Copy selected item to clipboard
                var itemsCount = txtLogText.SelectedItems.Count;
                if (itemsCount > 0)
                {
                    string text = "";
                    foreach (LoggerMessage? i in txtLogText.SelectedItems)
                    {
                        if (useCsv)
                        {
                            text += i.ToFileString();
                        }
                        else
                        {
                            text += i.ToString();
                        }
                        // A newline follows each item only when several are selected: one item
                        // copies bare, two copy as a, newline, b, newline.
                        if (itemsCount > 1)
                        {
                            text += System.Environment.NewLine;
                        }
                    }
                    System.Windows.Clipboard.SetText(text);
                }
            }
            catch { }
        }

        private void ListView_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CopyToClipboard(false);
        }

        private void ListViewToCsv_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CopyToClipboard(true);
        }
    }
}
