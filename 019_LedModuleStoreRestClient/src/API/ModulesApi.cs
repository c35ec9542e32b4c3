using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LedModuleStoreRestClient.Models;
using RestSharp;

namespace LedModuleStoreRestClient.API
{
    /// <summary>
    /// Calls for the module endpoints; every method accepts an optional key that overrides the
    /// default for that call only.
    /// </summary>
    public class ModulesApi : BaseApi
    {
        public ModulesApi(RestClient client, string apiKey = null) : base(client, apiKey)
        {
        }

        /// <summary>
        /// Get a list of ledmodules by passing parameters.
        /// </summary>
        /// <param name="includeNonPublished">filter by include non published modules (default to false)</param>
        /// <returns>List&lt;LedModuleInfo&gt;</returns>
        public List<LedModuleInfo> GetModules (bool includeNonPublished = false, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules", Method.Get);
            // bool.ToString gives "True" or "False", so it is lowercased to send "true" or
            // "false".
            request.AddQueryParameter("includeNonPublished", includeNonPublished.ToString().ToLower());

            return Execute<List<LedModuleInfo>>(request, apiKey);
        }

        /// <summary>
        /// Get a list of ledmodules by passing parameters.
        /// </summary>
        /// <param name="includeNonPublished">filter by include non published modules (default to false)</param>
        /// <returns>List&lt;LedModuleInfo&gt;</returns>
        public async Task<List<LedModuleInfo>> GetModulesAsync (bool includeNonPublished = false, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules", Method.Get);
            request.AddQueryParameter("includeNonPublished", includeNonPublished.ToString().ToLower());

            return await ExecuteAsync<List<LedModuleInfo>>(request, apiKey);
        }
        
        /// <summary>
        /// Create a new ledmodule.
        /// </summary>
        /// <param name="ledModule">ledModul to create</param>
        /// <returns>id (long)</returns>
        public long CreateLedModule (LedModule ledModule, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules", Method.Post);
            request.AddJsonBody(ledModule);

            return Execute<long>(request, apiKey);
        }

        /// <summary>
        /// Create a new ledmodule.
        /// </summary>
        /// <param name="ledModule">ledModul to create</param>
        /// <returns>id (long)</returns>
        public async Task<long> CreateLedModuleAsync (LedModule ledModule, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules", Method.Post);
            request.AddJsonBody(ledModule);

            return await ExecuteAsync<long>(request, apiKey);
        }

        /// <summary>
        /// Get a ledmodule.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        /// <returns>LedModule</returns>
        public LedModule GetModule (long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Get);
            request.AddUrlSegment("id", id);

            return Execute<LedModule>(request, apiKey);
        }

        /// <summary>
        /// Get a ledmodule.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        /// <returns>LedModule</returns>
        public async Task<LedModule> GetModuleAsync (long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Get);
            request.AddUrlSegment("id", id);

            return await ExecuteAsync<LedModule>(request, apiKey);
        }

        /// <summary>
        /// Update a ledmodule, inc. properties.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        /// <param name="ledModule">ledModul to update</param>
        /// <returns>id (long)</returns>
        public long UpdateModule (long id, LedModule ledModule, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Put);
            request.AddUrlSegment("id", id);
            request.AddJsonBody(ledModule);

            return Execute<long>(request, apiKey);
        }

        /// <summary>
        /// Update a ledmodul, inc. properties.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        /// <param name="ledModule">ledModul to update</param>
        /// <returns>id (long)</returns>
        public async Task<long> UpdateModuleAsync (long id, LedModule ledModule, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Put);
            request.AddUrlSegment("id", id);
            request.AddJsonBody(ledModule);

            return await ExecuteAsync<long>(request, apiKey);
        }

        /// <summary>
        /// Delete a ledmodule.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        public void DeleteModule (long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Delete);
            request.AddUrlSegment("id", id);

            Execute(request, apiKey);
        }

        /// <summary>
        /// Delete a ledmodule.
        /// </summary>
        /// <param name="id">ledmodule id</param>
        public async Task DeleteModuleAsync (long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}", Method.Delete);
            request.AddUrlSegment("id", id);

            await ExecuteAsync(request, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from a path.
        /// </summary>
        /// <param name="filePath">Path to file.</param>
        public long ImportLedModule(string filePath, string apiKey = null)
        {
            var param = new FileParameter(filePath);

            return ImportLedModuleInternal(param, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from a path.
        /// </summary>
        /// <param name="filePath">Path to file.</param>
        public async Task<long> ImportLedModuleAsync(string filePath, string apiKey = null)
        {
            var param = new FileParameter(filePath);

            return await ImportLedModuleInternalAsync(param, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from an in-memory binary stream.
        /// </summary>
        /// <param name="stream">Binary data stream.</param>
        /// <param name="fileName">Filename of specified binary.</param>
        public long ImportLedModule(Stream stream, string fileName, string apiKey = null)
        {
            var param = new StreamParameter(stream, fileName);

            return ImportLedModuleInternal(param, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from an in-memory binary stream.
        /// </summary>
        /// <param name="stream">Binary data stream.</param>
        /// <param name="fileName">Filename of specified binary.</param>
        public async Task<long> ImportLedModuleAsync(Stream stream, string fileName, string apiKey = null)
        {
            var param = new StreamParameter(stream, fileName);

            return await ImportLedModuleInternalAsync(param, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from an in-memory byte array.
        /// </summary>
        /// <param name="data">Binary data array.</param>
        /// <param name="fileName">Filename of specified binary.</param>
        public long ImportLedModule(byte[] data, string fileName, string apiKey = null)
        {
            var param = new ByteArrayParameter(data, fileName);

            return ImportLedModuleInternal(param, apiKey);
        }

        /// <summary>
        /// Import a ledmodule xml file from an in-memory byte array.
        /// </summary>
        /// <param name="data">Binary data array.</param>
        /// <param name="fileName">Filename of specified binary.</param>
        public async Task<long> ImportLedModuleAsync(byte[] data, string fileName, string apiKey = null)
        {
            var param = new ByteArrayParameter(data, fileName);

            return await ImportLedModuleInternalAsync(param, apiKey);
        }

        /// <summary>
        /// Export a ledmodule file
        /// </summary>
        /// <param name="id">ledmodule id</param>
        public TextFile ExportLedModule(long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}/export", Method.Get);
            request.AddUrlSegment("id", id);

            return new TextFile(DownloadFileAsString(request, apiKey));
        }

        /// <summary>
        /// Export a ledmodule file
        /// </summary>
        /// <param name="id">ledmodule id</param>
        public async Task<TextFile> ExportLedModuleAsync(long id, string apiKey = null)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/{id}/export", Method.Get);
            request.AddUrlSegment("id", id);

            return new TextFile(await DownloadFileAsStringAsync(request, apiKey));
        }

        #region Helper methods

        /// <summary>
        /// The service expects the upload as a multipart part named "moduleXml".
        /// </summary>
        private long ImportLedModuleInternal(IFileParameter fileParameter, string apiKey)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/import", Method.Post);
            fileParameter.AddFileParameter(request, "moduleXml");

            return Execute<long>(request, apiKey);
        }

        private async Task<long> ImportLedModuleInternalAsync(IFileParameter fileParameter, string apiKey)
        {
            RestRequest request = new RestRequest("/ledmodulestore/api/v1/modules/import", Method.Post);
            fileParameter.AddFileParameter(request, "moduleXml");

            return await ExecuteAsync<long>(request, apiKey);
        }

        #endregion
    }
}
