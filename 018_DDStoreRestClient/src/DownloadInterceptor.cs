/*
 * Turns a non-2xx download response into a DDStoreApiException carrying the reason phrase and
 * status, before the body reaches the caller as a stream. Successful responses go on to the base
 * interceptor unchanged.
 */
namespace DDStoreRestClient
{
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using RestSharp.Interceptors;

    internal class DownloadInterceptor : Interceptor
    {

        public override ValueTask AfterHttpRequest(HttpResponseMessage responseMessage, CancellationToken cancellationToken)
        {
            if(!responseMessage.IsSuccessStatusCode) {
                throw new DDStoreApiException(
                    "Download failed. " + responseMessage.ReasonPhrase,
                    responseMessage.StatusCode
                );
            }

            return base.AfterHttpRequest(responseMessage, cancellationToken);
        }
    }
}
