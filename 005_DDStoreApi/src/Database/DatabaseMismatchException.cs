using System;

namespace DDStoreApi.Database
{
    /// <summary>
    /// Thrown when an import does not fit the stored database; the import endpoint answers 400.
    /// </summary>
    public class DatabaseMismatchException : Exception
    {
        public DatabaseMismatchException(string message) : base(message)
        {
        }
    }
}
