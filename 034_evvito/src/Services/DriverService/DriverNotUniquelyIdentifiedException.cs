/*
 * Exception holding a GTIN with optional firmware and hardware version strings. It passes no
 * message to the base Exception.
 */
using System;

namespace evvito.Services.DriverService
{
    public class DriverNotUniquelyIdentifiedException : Exception
    {
        public string Gtin { get; set; }

        public string FwVersion { get; set; }

        public string HwVersion { get; set; }

        /// <summary>
        /// Omitted versions become empty strings rather than null.
        /// </summary>
        public DriverNotUniquelyIdentifiedException(string gtin, string fwVersion = "", string hwVersion = "")
        {
            Gtin = gtin;
            FwVersion = fwVersion;
            HwVersion = hwVersion;
        }
    }
}
