/*
 * Exception with the standard three constructors, each passing its message and cause unchanged to
 * Exception.
 */
using System;

namespace evvito.Services.ProductionFileService
{
    /// <summary>
    /// Thrown when production file content is invalid.
    /// </summary>
    public class ProductionFileInvalidException : Exception
    {
        public ProductionFileInvalidException()
        {
        }

        public ProductionFileInvalidException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the original failure as InnerException, so its stack trace survives the rethrow.
        /// </summary>
        public ProductionFileInvalidException(string message, Exception e) : base(message, e)
        {
        }
    }
}
