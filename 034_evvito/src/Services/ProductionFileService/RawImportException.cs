using System;

namespace evvito.Services.ProductionFileService
{
    /// <summary>
    /// Thrown if the raw string import of the production file fails.
    /// </summary>
    public class RawImportException : Exception
    {
        public RawImportException()
        {
        }

        public RawImportException(string message) : base(message)
        {
        }

        /// <summary>
        /// Wraps the failure from the raw string import, preserving it as InnerException.
        /// </summary>
        public RawImportException(string message, Exception e) : base(message, e)
        {
        }
    }
}
