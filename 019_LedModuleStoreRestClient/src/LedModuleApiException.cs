/*
 * Error raised by the BaseApi helpers. StatusCode holds the response status, or Unused when a
 * download returned no stream.
 */
using System;
using System.Net;

namespace LedModuleStoreRestClient
{
    public class LedModuleApiException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public LedModuleApiException(string message, HttpStatusCode statusCode, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }
}
