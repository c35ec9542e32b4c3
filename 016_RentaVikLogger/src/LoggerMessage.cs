using System;
using RentaVik.Common;

namespace RentaVik.Logger
{
    /// <summary>
    /// Logger message obejct: a log message (Source, Severity, Destination, Text) with the time it was logged.
    /// </summary>
    public class LoggerMessage : LogEventArgs
    {
        public LoggerMessage(string source, LogMessageSeverity severity, LogDestination destination, string text)
            : base(source, severity, destination, text) { }

        public string Text => Message;
        public DateTime LogTime { get; set; }
        /// <summary>
        /// Fields are joined with "; " in a fixed order of time, severity, source and text. The
        /// "hh" format is a 12-hour clock with no AM/PM marker, so 01:00 and 13:00 print alike.
        /// </summary>
        public string ToFileString() => "" +
                                        LogTime.ToString("yyyy MM dd - hh mm ss") + "; " +
                                        Severity.ToString() + "; " +
                                        Source + "; " +
                                        Text;

        /// <summary>
        /// Display form for the log window, space-separated with the source followed by a colon.
        /// </summary>
        public override string ToString() => LogTime.ToString("yyyy MM dd - hh mm ss") + " " + Severity.ToString() + " " + Source + ": " + Text;
    }
}
