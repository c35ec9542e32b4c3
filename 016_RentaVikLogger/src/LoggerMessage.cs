using System;
using RentaVik.Common;

namespace RentaVik.Logger
{
    /// <summary>
    /// Logger message obejct.
    /// </summary>
    public class LoggerMessage
    {
        public string Source { get; set; }
        public string Text { get; set; }
        public LogMessageSeverity Severity { get; set; }
        public LogDestination Destination { get; set; }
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
