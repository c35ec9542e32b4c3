using System;
using System.Threading.Tasks;
using RestSharp;

namespace DDStoreRestClient.Api
{
    /// <summary>
    /// Helper methods to call APIs concerning database and API versions
    /// </summary>
    /// <seealso cref="DDStoreRestClient.Api.BaseApi" />
    public class VersionApi : BaseApi
    {
        /// <inheritdoc cref="BaseApi" />
        internal VersionApi(RestClient client) : base(client, null) {}

        /// <summary>
        /// Returns the API version
        /// </summary>
        /// <returns>String with API version</returns>
        public async Task<string> GetApiVersionAsync()
        {
            // The relative path resolves against the RestClient's base URL; the synchronous twin
            // GetApiVersion uses the same route, so change both together.
            RestRequest request = new RestRequest("ddstore/api/v1/version/api", Method.Get);
            // The second argument is passed as null here, the same value the constructor passes to
            // BaseApi.
            return await base.ExecuteAsync<string>(request, null);
        }

        /// <summary>
        /// Returns the API version
        /// </summary>
        /// <returns>String with API version</returns>
        public string GetApiVersion()
        {
            RestRequest request = new RestRequest("ddstore/api/v1/version/api", Method.Get);
            return base.Execute<string>(request, null);
        }

        /// <summary>
        /// Returns the database schema version
        /// </summary>
        /// <returns>String with database schema version</returns>
        public async Task<string> GetDatabaseVersionAsync()
        {
            // Same route as GetDatabaseVersion; keep the two in step if the service path changes.
            RestRequest request = new RestRequest("ddstore/api/v1/version/db", Method.Get);
            return await base.ExecuteAsync<string>(request, null);
        }

        /// <summary>
        /// Returns the database schema version
        /// </summary>
        /// <returns>String with database schema version</returns>
        public string GetDatabaseVersion()
        {
            // Each call builds a new RestRequest, so calls never share request state.
            RestRequest request = new RestRequest("ddstore/api/v1/version/db", Method.Get);
            return base.Execute<string>(request, null);
        }
    }
}
