namespace DDStoreRestClient.Api
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using RestSharp;
    using DDStoreRestClient.Models;

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class DdInfosApi : BaseApi
    {
        /// <summary>
        /// Built only through DDStoreApi, which supplies the shared client and default key.
        /// </summary>
        internal DdInfosApi(RestClient client, string? apikey = null) : base(client, apikey)
        {
        }

        /// <summary>
        /// Search driver information from database. If scope argument is left empty, this
        /// function returns all models where scope (PC,Cloud,Field) is true. Returns a
        /// list of DDInfo objects.
        /// </summary>
        /// <param name="offset">Offset of data when searching (default: -1)</param>
        /// <param name="limit">Limit of data when searching (default: 20)</param>
        /// <param name="search">Freeses search parameter to return result in format of search:serial<</param>
        /// <param name="filter">String filter in format of "parameterName lt|gt|eq|has value"</param>
        /// <param name="scope">Comma separated list of scopes which will limit filter to given
        /// scopes only</param>
        public async Task<List<DdInfo>> GetDdInfosAsync(
            int offset = -1,
            int limit = 20,
            string? search = null,
            string? filter = null,
            string? scope = null,
            string? apiKey = "")
        {
            var request = new RestRequest("/ddstore/api/v1/ddinfos", Method.Get);
            // Any negative offset, the default being -1, leaves the parameter out, so the server
            // picks the start.
            if(offset >= 0) {
                request.AddQueryParameter("offset", offset.ToString());
            }
            // 20 is treated as the server default and never sent. Passing 20 explicitly gives the
            // same request as passing nothing.
            if(limit != 20) {
                request.AddQueryParameter("limit", limit.ToString());
            }
            // Null filters are left out. An empty string is still sent as an empty parameter.
            if(search != null) {
                request.AddQueryParameter("search", search);
            }
            if(filter != null) {
                request.AddQueryParameter("filter", filter);
            }
            if(scope != null) {
                request.AddQueryParameter("scope", scope);
            }
            // Deserialises the JSON array. A successful but empty body gives null Data rather than
            // an empty list.
            return await ExecuteAsync<List<DdInfo>>(request, apiKey);
        }

        /// <summary>
        /// Search driver information from database. If scope argument is left empty, this
        /// function returns all models where scope (PC,Cloud,Field) is true. Returns a
        /// list of DDInfo objects.
        /// </summary>
        /// <param name="offset">Offset of data when searching (default: -1)</param>
        /// <param name="limit">Limit of data when searching (default: 20)</param>
        /// <param name="search">Freeses search parameter to return result in format of search:serial<</param>
        /// <param name="filter">String filter in format of "parameterName lt|gt|eq|has value"</param>
        /// <param name="scope">Comma separated list of scopes which will limit filter to given
        /// scopes only</param>
        public List<DdInfo> GetDdInfos(
            int offset = -1,
            int limit = 20,
            string? search = null,
            string? filter = null,
            string? scope = null,
            string? apiKey = "")
        {
            var request = new RestRequest("/ddstore/api/v1/ddinfos", Method.Get);
            if(offset >= 0) {
                request.AddQueryParameter("offset", offset.ToString());
            }
            if(limit != 20) {
                request.AddQueryParameter("limit", limit.ToString());
            }
            if(search != null) {
                request.AddQueryParameter("search", search);
            }
            if(filter != null) {
                request.AddQueryParameter("filter", filter);
            }
            if(scope != null) {
                request.AddQueryParameter("scope", scope);
            }
            // Blocking twin of GetDdInfosAsync, with the same parameter rules.
            return Execute<List<DdInfo>>(request, apiKey);
        }

        /// <summary>
        /// Check if driver is supported. If search will find more than 1 instance of databases,
        /// it will return false.
        /// </summary>
        /// <param name="ddstoreId">DDStore primary key</param>
        /// <param name="modelId">Model Id (MNE)</param>
        /// <param name="gtin">GS1 product identification number (GTIN)</param>
        /// <param name="fwVersion">Firmware version</param>
        /// <param name="scope">Connection scope (e.g PC)</param>
        public async Task<bool> CheckIfDriverIsSupportedAsync(
            int? ddstoreId = null,
            string? modelId = null,
            string? gtin = null,
            string? fwVersion = null,
            string? scope = null,
            string? apiKey = "")
        {
            var request = new RestRequest("/ddstore/api/v1/ddinfos/issupported", Method.Get);
            // Only the criteria that are given are sent. With none given, the server receives a
            // bare request and decides the result.
            if(ddstoreId != null) {
                // ToString on int? gives the plain number, for example 42 becomes "42".
                request.AddQueryParameter("ddstoreId", ddstoreId.ToString());
            }
            if(modelId != null) {
                request.AddQueryParameter("modelId", modelId);
            }
            if(gtin != null) {
                request.AddQueryParameter("gtin", gtin);
            }
            if(fwVersion != null) {
                request.AddQueryParameter("fwVersion", fwVersion);
            }
            if(scope != null) {
                request.AddQueryParameter("scope", scope);
            }
            // The body is deserialised as a bool. A missing body gives false, the default for
            // bool.
            return await ExecuteAsync<bool>(request, apiKey);
        }

        /// <summary>
        /// Check if driver is supported. If search will find more than 1 instance of databases,
        /// it will return false.
        /// </summary>
        /// <param name="ddstoreId">DDStore primary key</param>
        /// <param name="modelId">Model Id (MNE)</param>
        /// <param name="gtin">GS1 product identification number (GTIN)</param>
        /// <param name="fwVersion">Firmware version</param>
        /// <param name="scope">Connection scope (e.g PC)</param>
        public bool CheckIfDriverIsSupported(
            int? ddstoreId = null,
            string? modelId = null,
            string? gtin = null,
            string? fwVersion = null,
            string? scope = null,
            string? apiKey = "")
        {
            var request = new RestRequest("/ddstore/api/v1/ddinfos/issupported", Method.Get);
            if(ddstoreId != null) {
                request.AddQueryParameter("ddstoreId", ddstoreId.ToString());
            }
            if(modelId != null) {
                request.AddQueryParameter("modelId", modelId);
            }
            if(gtin != null) {
                request.AddQueryParameter("gtin", gtin);
            }
            if(fwVersion != null) {
                request.AddQueryParameter("fwVersion", fwVersion);
            }
            if(scope != null) {
                request.AddQueryParameter("scope", scope);
            }
            return Execute<bool>(request, apiKey);
        }
    }
}
