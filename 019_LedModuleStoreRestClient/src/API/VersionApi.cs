/*
 * Fetches the store's API version string over GET, in a blocking and an awaitable form, both going
 * through the shared BaseApi execute helpers.
 */
using System.Threading.Tasks;
using RestSharp;

namespace LedModuleStoreRestClient.API
{
    public class VersionApi : BaseApi
    {
        /// <summary>
        /// A null key here and null on each call mean SetApiKey finds no key, so version requests
        /// carry no X-API-KEY header.
        /// </summary>
        public VersionApi(RestClient client): base(client, null)
        {
        }

        /// <summary>
        /// Get the API version 
        /// </summary>
        /// <returns>string</returns>
        public string GetApiVersion()
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/version", Method.Get);

            return Execute<string>(request, null);
        }

        /// <summary>
        /// Get the API version 
        /// </summary>
        /// <returns>String</returns>
        public async Task<string> GetApiVersionAsync()
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/version", Method.Get);

            return await ExecuteAsync<string>(request, null);
        }
    }
}
