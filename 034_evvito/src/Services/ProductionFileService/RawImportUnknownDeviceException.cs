using System;

namespace evvito.Services.ProductionFileService
{
    /// <summary>
    /// Thrown when the raw import has the correct format, but the device specified within the raw data is not configured on the server, therefore can not be mapped to a device id.
    /// </summary>
    public class RawImportUnknownDeviceException : Exception
    {
        /// <summary>
        /// Derives from Exception, not RawImportException, so a handler catching RawImportException
        /// does not catch an unknown device.
        /// </summary>
        public RawImportUnknownDeviceException()
        {
        }

        public RawImportUnknownDeviceException(string message) : base(message)
        {
        }

        public RawImportUnknownDeviceException(string message, Exception e) : base(message, e)
        {
        }
    }
}
