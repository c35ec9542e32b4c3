using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using RentaVik.Common;
using System;
using RentaVik.Logger.Views;
namespace RentaVik.Logger
{
    /// <summary>
    /// Process-wide logger reached through the static Add; only the first constructed instance
    /// takes effect.
    /// </summary>
    public class LoggerEngine
    {
        public static LoggerEngine instance;

        public List<LoggerMessage> Messages;
        private string logFileName;
        private StreamWriter logFile;
        private LogDlg logView;

        public event Action ClosedPressedEvent;

        /// <summary>
        /// Ctoring. It can create the log with GUI or only with file output.
        /// </summary>
        /// <param name="initGui">if false, no GUI log will be created.</param>
        public LoggerEngine(bool initGui = true)
        {
            // A second construction leaves Messages, the window and the file unset on that object,
            // and the static instance keeps pointing at the first.
            if (instance == null)
            {
                Messages = new List<LoggerMessage>();

                if (initGui)
                {
                    logView = new LogDlg();
                    logView.ClosedPressedEvent += onLogClosing;
                }

                // Set before the file is opened so messages can be routed even if opening fails.
                instance = this;

                InitLogFile();
            }
        }

        private void InitLogFile()
        {
            String savePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Tuner4TRONIC\\RentaVik4\\Logs";
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // One file per session named by the start second; "hh" is a 12-hour clock, so sessions
            // twelve hours apart in the same second share a name, and AppendText then appends to
            // the existing file.
            logFileName = savePath + "\\T4TpLog_" + (DateTime.Now).ToString("yyyy_MM_dd-hh_mm_ss") + ".log";

            try
            {
                logFile = File.AppendText(logFileName);

            }
            catch (Exception ex)
            {
                // On failure logFile stays null and every later file write is skipped by the
                // null-conditional.
                MessageBox.Show("Log file error. Exception: " + ex.Message + Environment.NewLine + "Log to file has been disabled!");
                logFile = null;
            }
        }

        /// <summary>
        /// This method adds a new message to the logs.
        /// </summary>
        /// <param name="src">The source of the message.</param>
        /// <param name="sev">Severity of the message.</param>
        /// <param name="dest">Destination of the message.</param>
        /// <param name="txt">The actual message content.</param>
        private void AddToLog(string src, LogMessageSeverity sev, LogDestination dest, string txt)
        {
            LoggerMessage msg = new LoggerMessage(src, sev, dest, txt);
            msg.LogTime = DateTime.Now;

            // Every message is kept in memory regardless of destination, and the list only grows.
            Messages.Add(msg);

            // Destination is a flag set; Window and File are tested independently, so one message
            // can go to both.
            if ((dest & LogDestination.Window) == LogDestination.Window)
            {
                logView?.AddMessage(msg);
            }

            if ((dest & LogDestination.File) == LogDestination.File)
            {
                try
                {
                    // Write errors are swallowed so logging never throws to the caller.
                    logFile?.WriteLine(msg.ToFileString());
                }
                catch
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// This method shows the current log window.
        /// </summary>
        public void ShowLog() => logView?.Show();

        /// <summary>
        /// This method hides the log window.
        /// </summary>
        public void HideLog() => logView?.Hide();

        /// <summary>
        /// This method terminates the logs.
        /// </summary>
        public void Close()
        {
            // Flush before Close so buffered lines reach the file.
            logFile?.Flush();
            logFile?.Close();
            logView?.CloseWin();
        }

        /// <summary>
        /// This method adds a log message to the log.
        /// </summary>
        /// <param name="src">The source of the message.</param>
        /// <param name="severity">Severity of the message.</param>
        /// <param name="logDestination">Destination of the message.</param>
        /// <param name="logMessage">The actual message.</param>
        public static void Add(string src, LogMessageSeverity severity, LogDestination logDestination, string logMessage) => instance?.AddToLog(src, severity, logDestination, logMessage);

        /// <summary>
        /// Relays the window's close request to subscribers of this engine.
        /// </summary>
        private void onLogClosing() => ClosedPressedEvent?.Invoke();

    }
}
