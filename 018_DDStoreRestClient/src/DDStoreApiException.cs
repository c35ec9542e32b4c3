/*
 * Error for failed API calls. StatusCode holds the HTTP status, or HttpStatusCode.Unused when a
 * download returned no data.
 */
namespace DDStoreRestClient
{
    using System;
    using System.Net;

    public class DDStoreApiException: Exception
    {
        public HttpStatusCode StatusCode { get; }

        public DDStoreApiException(
            string message,
            HttpStatusCode statusCode,
            Exception? innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }
}
