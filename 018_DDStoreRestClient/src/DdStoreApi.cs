/*
 * Entry point that builds one RestClient from a base URL. The client can optionally wrap a
 * caller-supplied HttpClient and add one extra interceptor. Every constructor then calls
 * InitRestClient, which creates the four endpoint groups on that same client. DdFileApi,
 * DdInfosApi and PicturesApi share the default API key; VersionApi is created without one.
 */
namespace DDStoreRestClient
{
    using System;
    using System.Net.Http;
    using RestSharp;
    using RestSharp.Interceptors;
    using DDStoreRestClient.Api;

    //
    // <summary>
    // Represents a collection of functions to interact with the API endpoints
    // </summary>
    public class DDStoreApi
    {
        private readonly RestClient _client;


        public DdFileApi DdFileApi { get; private set; }

        public DdInfosApi DdInfosApi { get; private set; }

        public PicturesApi PicturesApi { get; private set; }

        public VersionApi VersionApi { get; private set; }

        /// <summary>
        /// new Uri throws UriFormatException for a malformed or relative baseUrl, so only absolute
        /// URLs are accepted.
        /// </summary>
        public DDStoreApi(string baseUrl, string? apiKey = null)
        {
            if (baseUrl == null) throw new ArgumentNullException("baseUrl");
            var options = new RestClientOptions(){BaseUrl = new Uri(baseUrl)};
            _client = new RestClient(
                options: options,
                configureDefaultHeaders: null,
                configureSerialization: null,
                useClientFactory: false
            );

            InitRestClient(apiKey);
        }

        /// <summary>
        /// The interceptor is set on the client, so it runs on every request. Raw downloads
        /// additionally run DownloadInterceptor, which is set per request.
        /// </summary>
        public DDStoreApi(string baseUrl, Interceptor interceptor, string? apiKey = null)
        {
            if (baseUrl == null) throw new ArgumentNullException("baseUrl");

            var options = new RestClientOptions(){
                BaseUrl = new Uri(baseUrl),
                Interceptors = {
                    interceptor
                },
            };
            _client = new RestClient(
                options: options,
                configureDefaultHeaders: null,
                configureSerialization: null,
                useClientFactory: false
            );

            InitRestClient(apiKey);
        }

        /// <summary>
        /// disposeHttpClient is false, so the caller keeps ownership of httpClient and must dispose
        /// it after this object is no longer used.
        /// </summary>
        public DDStoreApi(HttpClient httpClient, string baseUrl, string? apiKey = null)
        {
            if (httpClient == null) throw new ArgumentNullException("httpClient");
            if (baseUrl == null) throw new ArgumentNullException("baseUrl");
            var options = new RestClientOptions(){BaseUrl = new Uri(baseUrl)};
            _client = new RestClient(
                httpClient: httpClient,
                options: options,
                disposeHttpClient: false,
                configureSerialization: null
            );

            InitRestClient(apiKey);
        }

        public DDStoreApi(HttpClient httpClient, Interceptor interceptor, string baseUrl, string? apiKey = null)
        {
            if (httpClient == null) throw new ArgumentNullException("httpClient");
            if (baseUrl == null) throw new ArgumentNullException("baseUrl");

            var options = new RestClientOptions(){
                BaseUrl = new Uri(baseUrl),
                Interceptors = {
                    interceptor
                }
            };
            _client = new RestClient(
                httpClient: httpClient,
                options: options,
                disposeHttpClient: false,
                configureSerialization: null
            );

            InitRestClient(apiKey);
        }

        /// <summary>
        /// The endpoint properties are assigned only here, so each constructor must call this after
        /// _client is set; otherwise the properties stay null.
        /// </summary>
        private void InitRestClient(string? apiKey)
        {
            DdFileApi = new DdFileApi(_client, apiKey);
            DdInfosApi = new DdInfosApi(_client, apiKey);
            PicturesApi = new PicturesApi(_client, apiKey);
            VersionApi = new VersionApi(_client);
        }
    }
}
