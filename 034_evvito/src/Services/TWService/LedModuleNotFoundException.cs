/*
 * Declares an exception type whose three constructors pass any message and inner exception
 * straight to Exception.
 */
using System;

namespace evvito.Services.TWService {
    [Serializable]
    class LedModuleNotFoundException : Exception {
        public LedModuleNotFoundException() : base() { }
        public LedModuleNotFoundException(string message) : base(message) { }
        /// <summary>
        /// The wrapped exception stays reachable through InnerException.
        /// </summary>
        public LedModuleNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
