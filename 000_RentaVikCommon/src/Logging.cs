using System;

namespace RentaVik.Common
{
    /// <summary>
    /// Severity of a log message. The parts spell the levels in several ways; every spelling is an
    /// alias of one of the base levels.
    /// </summary>
    public enum LogMessageSeverity
    {
        Trace,
        Debug,
        Info,
        Success,
        Attention,
        Warning,
        Error,
        Critical,

        INFO = Info, Information = Info, LOG_INFO = Info, Normal = Info, NORMAL = Info,
        Warn = Warning, WARN = Warning, WARNING = Warning, LOG_WARNING = Warning, warning = Warning,
        ERROR = Error, LOG_ERROR = Error,
        CRITICAL = Critical, Fatal = Critical,
    }

    /// <summary>
    /// Where a log message goes; a set of flags, so one message can reach several places.
    /// </summary>
    [Flags]
    public enum LogDestination
    {
        Neither = 0,
        Window = 1,
        File = 2,
        Console = 4,
        Server = 8,
        Report = 16,
        Product = 32,

        Gui = Window, Display = Window, APP = Window, application = Window, User = Window,
        FILE = File, LOG_FILE = File, LogFile = File, Log = File, Local = File, Session = File, ProgrammingLogLogger = File,
        CONSOLE = Console, DEBUG = Console,
        LOG_SERVER = Server,
        REPORT = Report,
        FileAndGui = Window | File, Both = Window | File, SessionAndView = Window | File, UsrLogAndSupportLog = Window | File, NORMAL = Window | File,
        All = Window | File | Console | Server | Report | Product, Everywhere = All,
    }

    /// <summary>
    /// One log message as raised by an ILogger.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public string Source { get; }
        public LogMessageSeverity Severity { get; }
        public LogDestination Destination { get; }
        public string Message { get; }

        public LogEventArgs(string source, LogMessageSeverity severity, LogDestination destination, string message)
        {
            Source = source;
            Severity = severity;
            Destination = destination;
            Message = message;
        }
    }

    /// <summary>
    /// Implemented by every engine and hardware interface that reports log messages.
    /// </summary>
    public interface ILogger
    {
        event EventHandler<LogEventArgs> OnLog;
    }
}
