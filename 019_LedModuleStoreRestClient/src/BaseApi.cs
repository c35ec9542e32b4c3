/*
 * Sends RestSharp requests for the API classes, attaches an API key header and turns any
 * unsuccessful response into a LedModuleApiException. Each helper has a blocking and an awaitable
 * form. Typed Execute returns the deserialized body, the untyped one only checks success,
 * DownloadFileAsString returns the raw body text, and ExecuteRaw returns the response stream.
 * Every helper calls SetApiKey before sending, so the key is chosen the same way for every
 * request.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using LedModuleStoreRestClient.Extensions;
using RestSharp;

namespace LedModuleStoreRestClient
{
    public abstract class BaseApi
    {
        protected readonly RestClient Client;
        /// <summary>
        /// This key is fixed at construction and used when a call passes none. It may be null, in
        /// which case such calls send no key header.
        /// </summary>
        private readonly string _apiKey;

        protected BaseApi(RestClient client, string apiKey = null)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            _apiKey = apiKey;
        }

        /// <summary>
        /// A per-call key wins over the instance key, and null, empty or whitespace-only keys count
        /// as absent. For example, a call key of "  " with an instance key set sends the instance
        /// key. AddOrUpdateHeader replaces the header rather than adding a second one if the same
        /// request is sent twice.
        /// </summary>
        protected void SetApiKey(RestRequest request, string apiKey)
        {
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.AddOrUpdateHeader("X-API-KEY", apiKey);
            } 
            else if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                request.AddOrUpdateHeader("X-API-KEY", _apiKey);
            }
        }

        protected async Task<T> ExecuteAsync<T>(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse<T> response = await Client.ExecuteAsync<T>(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Data;
        }

        protected T Execute<T>(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse<T> response = Client.Execute<T>(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Data;
        }

        protected async Task<Stream> ExecuteRawAsync(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            // Stream downloads get no success check here; only a null stream is turned into an
            // exception.
            Stream stream = await Client.DownloadStreamAsync(request);
            if (stream == null)
            {
                // Unused marks this no-data case apart from the response status codes that
                // CreateApiException copies.
                throw new LedModuleApiException("API request returned no data.", HttpStatusCode.Unused);
            }

            return stream;
        }

        protected Stream ExecuteRaw(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            Stream stream = Client.DownloadStream(request);
            if (stream == null)
            {
                throw new LedModuleApiException("API request returned no data.", HttpStatusCode.Unused);
            }

            return stream;
        }

        protected async Task<string> DownloadFileAsStringAsync(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse response = await Client.ExecuteAsync(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            // Returns the body unparsed, which the export calls wrap in TextFile.
            return response.Content;
        }

        protected string DownloadFileAsString(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse response = Client.Execute(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }

            return response.Content;
        }

        protected void Execute(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse response = Client.Execute(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }
        }

        protected async Task ExecuteAsync(RestRequest request, string apiKey)
        {
            SetApiKey(request, apiKey);
            RestResponse response = await Client.ExecuteAsync(request);

            if (!response.IsSuccessful)
            {
                throw CreateApiException(response);
            }
        }

        private LedModuleApiException CreateApiException(RestResponse response)
        {
            // Puts the status and response body in the message and keeps any transport exception
            // RestSharp recorded as the inner exception.
            return new LedModuleApiException(
                $"API request failed: {response.StatusCode} - {response.Content}",
                response.StatusCode,
                response.ErrorException);
        }

        /// <summary>
        /// Holds downloaded text. ToStream builds a new UTF-8 MemoryStream on every call, so each
        /// returned stream is independent and starts at position zero.
        /// </summary>
        public class TextFile
        {
            private readonly string _text;

            internal TextFile(string text)
            {
                _text = text;
            }

            public override string ToString()
            {
                return _text;
            }

            public Stream ToStream()
            {
                return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_text));
            }
        }
    }
}
