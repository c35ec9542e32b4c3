namespace DDStoreRestClient.Api
{
    using System.Threading.Tasks;
    using RestSharp;

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class PicturesApi : BaseApi
    {
        /// <summary>
        /// Built only through DDStoreApi. The key given there is the default for picture calls.
        /// </summary>
        internal PicturesApi(RestClient client, string? apikey = null) : base(client, apikey)
        {
        }

        /// <summary>
        /// Search 3D picture file from the database. The file must be associated with a
        /// device in the DDInfo table. API-key must be 00_DDSTORE_DEFAULT_API_KEY_00.
        /// </summary>
        /// <param name="picref">pictureID string (*.json)</param>
        public async Task<BinaryFile> GetPictureByRefAsync(string picref, string? apiKey = null)
        {
            // picref goes straight into the path, so it must not contain '/'.
            var request = new RestRequest($"/ddstore/api/v1/pictures/{picref}", Method.Get);

            // A non-success status throws through DownloadInterceptor, with the HTTP status
            // preserved.
            var response = await ExecuteRawAsync(request, apiKey);
            return new BinaryFile(response);
        }

        /// <summary>
        /// Search 3D picture file from the database. The file must be associated with a
        /// device in the DDInfo table. API-key must be 00_DDSTORE_DEFAULT_API_KEY_00.
        /// </summary>
        /// <param name="picref">pictureID string (*.json)</param>
        public BinaryFile GetPictureByRef(string picref, string? apiKey = null)
        {
            var request = new RestRequest($"/ddstore/api/v1/pictures/{picref}", Method.Get);

            var response = ExecuteRaw(request, apiKey);
            return new BinaryFile(response);
        }

        /// <summary>
        /// Search 3D picture thumbnail from the database. The file must be associated with
        /// a device in the DDInfo table. API-key must be 00_DDSTORE_DEFAULT_API_KEY_00.
        /// </summary>
        /// <param name="picref">pictureID string (*.json)</param>
        public async Task<BinaryFile> GetThumbAsync(string picref, string? apiKey = null)
        {
            // Same rules as GetPictureByRefAsync, but served under the thumb sub-path.
            var request = new RestRequest($"/ddstore/api/v1/pictures/thumb/{picref}", Method.Get);

            var response = await ExecuteRawAsync(request, apiKey);
            return new BinaryFile(response);
        }

        /// <summary>
        /// Search 3D picture thumbnail from the database. The file must be associated with
        /// a device in the DDInfo table. API-key must be 00_DDSTORE_DEFAULT_API_KEY_00.
        /// </summary>
        /// <param name="picref">pictureID string (*.json)</param>
        public BinaryFile GetThumb(string picref, string? apiKey = null)
        {
            // Blocking twin of GetThumbAsync. The returned BinaryFile must be consumed to release
            // the response.
            var request = new RestRequest($"/ddstore/api/v1/pictures/thumb/{picref}", Method.Get);

            var response = ExecuteRaw(request, apiKey);
            return new BinaryFile(response);
        }
    }
}
