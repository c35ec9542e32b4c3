/*
 * Exception with a fixed message saying the driver was not found or not supported from the cloud
 * service, holding the Gtin and optional version strings.
 */
using System;

namespace evvito.Services.DriverService
{
    public class DriverXmlNotFoundException : Exception
    {
        public string Gtin { get; set; }
        public string FwVersion { get; set; }
        public string HwVersion { get; set; }

        /// <summary>
        /// Callers that know only the Gtin get empty version strings.
        /// </summary>
        public DriverXmlNotFoundException(string gtin, string fwVersion = "", string hwVersion = "") : base("Driver not found or not supported from cloud service.")
        {
            Gtin = gtin;
            FwVersion = fwVersion;
            HwVersion = hwVersion;
        }
    }
}
