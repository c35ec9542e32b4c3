using System;

namespace DDStoreApi.Services
{
    /// <summary>
    /// Thrown when the DD-to-feature-file converter refuses a file (as evvito's exception of the
    /// same name).
    /// </summary>
    public class ProductionFileInvalidException : Exception
    {
        public ProductionFileInvalidException(string message) : base(message)
        {
        }
    }
}
