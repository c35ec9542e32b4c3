/*
 * Base class for the endpoint groups, sending requests through one shared RestClient. Every call
 * first puts an X-API-KEY header on the request, then runs it in one of three ways: deserialized
 * into a type, read as text, or returned as a raw stream. For the typed and text paths, any
 * unsuccessful response becomes a DDStoreApiException carrying the status and body. The raw-stream
 * paths instead attach DownloadInterceptor, which checks the status before the stream is handed
 * back.
 */
namespace DDStoreRestClient
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using RestSharp;
    using RestSharp.Interceptors;

    public abstract class BaseApi
    {
        protected readonly RestClient Client;
        private readonly string? _apiKey;

        /// <param name="client">
        ///
        /// The RestClient with the base URL. This URL will have all requests appended.
        ///
        /// </param>
        /// <param name="apiKey">
        ///
        /// Default API key sent in the X-API-KEY header when a request gives none.
        ///
        /// </param>
        protected BaseApi(RestClient client, string? apiKey = null)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            _apiKey = apiKey;
        }

        /// <summary>
        /// Picks the key: a per-call key that is not null or whitespace wins, otherwise the
        /// constructor default, otherwise no header is added. Example: a per-call key of "" with
        /// default "k1" sends "k1". AddOrUpdateHeader replaces an existing header, so a reused
        /// request never carries two keys.
        /// </summary>
        protected void SetApiKey(RestRequest request, string? apiKey)
        {
            if(!string.IsNullOrWhiteSpace(apiKey)) {
                request.AddOrUpdateHeader("X-API-KEY", apiKey);
            } else if(!string.IsNullOrWhiteSpace(_apiKey)) {
                request.AddOrUpdateHeader("X-API-KEY", _apiKey);
            }
        }

        /// <summary>
        /// RestSharp's IsSuccessful needs both a 2xx status and a completed transport, so network
        /// failures also end in the exception below.
        /// </summary>
        protected async Task<T> ExecuteAsync<T>(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = await Client.ExecuteAsync<T>(request);

            // 2XX should be handled by the RestSharp
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Data;
        }

        protected T Execute<T>(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = Client.Execute<T>(request);
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Data;
        }


        /// <summary>
        /// One static list is shared by every instance and assigned to each raw request. The
        /// download calls return only a stream, with no response object to inspect, so the
        /// interceptor is where their HTTP status gets checked.
        /// </summary>
        private static List<Interceptor> _interceptors = new(){
            new DownloadInterceptor()
        };

        protected async Task<Stream> ExecuteRawAsync(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);
            request.Interceptors = _interceptors;

            // A null stream cannot be checked for a status, so HttpStatusCode.Unused marks that no
            // real status applies. The returned stream belongs to the caller.
            return await Client.DownloadStreamAsync(request) ?? throw new DDStoreApiException(message: "API request returned no data.", statusCode: HttpStatusCode.Unused);
        }

        protected Stream ExecuteRaw(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);
            request.Interceptors = _interceptors;

            return Client.DownloadStream(request) ?? throw new DDStoreApiException(message: "API request returned no data.", statusCode: HttpStatusCode.Unused);
        }

        /// <summary>
        /// Holds the downloaded text in memory. Each ToStream call encodes it to UTF-8 afresh, so
        /// every stream is independent and starts at position 0. ToFile overwrites any existing
        /// file.
        /// </summary>
        public class TextFile
        {
            private readonly string _text;

            internal TextFile(string text)
            {
                _text = text;
            }

            public override string ToString() => _text;

            public Stream ToStream()
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(_text));
            }

            public void ToFile(string filePath)
            {
                File.WriteAllText(filePath, _text, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Returns the body as plain text with no deserialization, for endpoints that send file
        /// contents.
        /// </summary>
        protected async Task<string> DownloadFileAsStringAsync(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = await Client.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Content;
        }

        protected string DownloadFileAsString(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = Client.Execute(request);
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Content;
        }

        /// <summary>
        /// Used where only success matters; the body is ignored once the status passes.
        /// </summary>
        protected void Execute(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = Client.Execute(request);
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }
        }

        protected async Task ExecuteAsync(RestRequest request, string? apiKey)
        {
            SetApiKey(request, apiKey);

            var response = await Client.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }
        }

        /// <summary>
        /// The message joins the status with the response body. ErrorException becomes the inner
        /// exception, so transport or deserialization errors keep their cause.
        /// </summary>
        private DDStoreApiException CreateApiException(RestResponse response)
        {
            return new DDStoreApiException(
                $"API request failed: {response.StatusCode} - {response.Content}",
                response.StatusCode,
                response.ErrorException);
        }
    }
}
