using System;
using System.Net.Http;
using LedModuleStoreRestClient.API;
using RestSharp;
using RestSharp.Interceptors;

namespace LedModuleStoreRestClient
{
    /// <summary>
    /// Provides Api Client for LedModuleStore.
    /// </summary>
    public class LedModuleStoreApi
    {
        private readonly RestClient _client;

        /// <summary>
        /// Get the ModulesApi API implementation.
        /// </summary>
        public ModulesApi ModulesApi { get; private set; }

        /// <summary>
        /// Get the VersionApi API implementation.
        /// </summary>
        public VersionApi VersionApi { get; private set; }

        /// <summary>
        /// Create a new LedModuleStoreApi instance.
        /// </summary>
        /// <param name="baseUrl">Base URl.</param>
        /// <param name="apiKey">The API Key needed to make any calls. If no key is passed, calls will fail.</param>
        public LedModuleStoreApi(string baseUrl, string apiKey = null)
        {
            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            // new Uri throws for a URL that is not absolute or well formed.
            _client = new RestClient(new RestClientOptions { BaseUrl = new Uri(baseUrl) });
            // All API objects share this single RestClient.
            InitRestClient(apiKey);
        }
        
        /// <summary>
        /// Create a new LedModuleStoreApi instance.
        /// </summary>
        /// <param name="baseUrl">Base URl.</param>
        /// <param name="interceptor">RestSharp interceptor.</param>
        /// <param name="apiKey">The API Key needed to make any calls. If no key is passed, calls will fail.</param>
        public LedModuleStoreApi(string baseUrl, Interceptor interceptor, string apiKey = null)
        {
            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            // The interceptor is added to the client options and applies to every request made
            // through this client.
            _client = new RestClient(new RestClientOptions { BaseUrl = new Uri(baseUrl), Interceptors = { interceptor } });
            InitRestClient(apiKey);
        }

        /// <summary>
        /// Create a new LedModuleStoreApi instance using the provided HttpClient.
        /// </summary>
        /// <param name="httpClient">The HTTP Client.</param>
        /// <param name="baseUrl">Base URl.</param>
        /// <param name="apiKey">The API Key needed to make any calls. If no key is passed, calls will fail.</param>
        public LedModuleStoreApi(HttpClient httpClient, string baseUrl, string apiKey = null)
        {
            if (httpClient == null)
                throw new ArgumentNullException(nameof(httpClient));

            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            // disposeHttpClient false leaves the HttpClient owned by the caller.
            _client = new RestClient(httpClient, new RestClientOptions { BaseUrl = new Uri(baseUrl) }, disposeHttpClient: false);
            InitRestClient(apiKey);
        }

        /// <summary>
        /// Create a new LedModuleStoreApi instance using the provided HttpClient.
        /// </summary>
        /// <param name="httpClient">The HTTP Client.</param>
        /// <param name="interceptor">RestSharp interceptor.</param>
        /// <param name="baseUrl">Base URl.</param>
        /// <param name="apiKey">The API Key needed to make any calls. If no key is passed, calls will fail.</param>
        public LedModuleStoreApi(HttpClient httpClient, Interceptor interceptor, string baseUrl, string apiKey = null)
        {
            if (httpClient == null)
                throw new ArgumentNullException(nameof(httpClient));

            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            _client = new RestClient(httpClient, new RestClientOptions { BaseUrl = new Uri(baseUrl), Interceptors = { interceptor } }, disposeHttpClient: false);
            InitRestClient(apiKey);
        }

        /// <summary>
        /// Only ModulesApi receives the default key; VersionApi is always built without one.
        /// </summary>
        private void InitRestClient(string apiKey)
        {
            ModulesApi = new ModulesApi(_client, apiKey);
            VersionApi = new VersionApi(_client);
        }
    }
}
