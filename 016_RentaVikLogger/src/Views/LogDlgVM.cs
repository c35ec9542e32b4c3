/*
 * Holds the messages shown in the log window as an observable collection that the view binds to
 * through ViewMessagesBinding; AddMessage appends to it, and the clear command empties it after a
 * Yes answer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RentaVik.CommonWpf;
using Languages.Resources;

namespace RentaVik.Logger.Views
{
    public class LogDlgVM
    {
        public static LogDlgVM instance;

        private ICommand mClearLog;

        public ObservableCollection<LoggerMessage> ViewMessages;

        /// <summary>
        /// The command is created on first read and then reused.
        /// </summary>
        public ICommand ClickClearLog { get => mClearLog ?? (mClearLog = new EasyCommand((o) => { ClearLog(); })); set => mClearLog = value; }

        public LogDlgVM()
        {
            ViewMessages = new ObservableCollection<LoggerMessage>();
            // Each new view model replaces the static instance.
            instance = this;
        }

        private void ClearLog()
        {
            // Only this view's list is cleared; LoggerEngine.Messages keeps its entries.
            if (MessageBox.Show(LangStrings.dClearLogQuery, LangStrings.dTitleQuestion, MessageBoxButton.YesNo) == MessageBoxResult.Yes) ViewMessages.Clear();
        }

        public void AddMessage(LoggerMessage newMsg) => ViewMessages.Add(newMsg);


        public ObservableCollection<LoggerMessage> ViewMessagesBinding => ViewMessages;
    }
}
