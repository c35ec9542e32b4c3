/*
 * Exception that holds a driver's Gtin plus optional firmware and hardware version strings, which
 * default to empty; it passes no message to the base Exception.
 */
using System;

namespace evvito.Services.DriverService
{
    public class DriverDataParsingFailedException : Exception
    {
        public string Gtin { get; set; }
        public string FwVersion { get; set; }
        public string HwVersion { get; set; }

        public DriverDataParsingFailedException(string gtin, string fwVersion = "", string hwVersion = "")
        {
            Gtin = gtin;
            FwVersion = fwVersion;
            HwVersion = hwVersion;
        }
    }
}
