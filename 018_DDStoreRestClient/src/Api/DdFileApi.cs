namespace DDStoreRestClient.Api
{
    using System.Threading.Tasks;
    using RestSharp;
    using System.IO;

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class DdFileApi : BaseApi
    {
        /// <summary>
        /// Built only through DDStoreApi, so it always shares that instance's RestClient.
        /// </summary>
        internal DdFileApi(RestClient client, string? apikey = null) : base(client, apikey)
        {
        }

        /// <summary>
        /// Search for an XML file in the database by GTIN. Optionally limit the search by specifiying a version.
        /// </summary>
        /// <param name="gtin">GTIN of the device</param>
        /// <param name="fwVersion">Firmware version</param>
        /// <param name="hwVersion">Hardware version</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public async Task<TextFile> GetDdFileBySearchAsync(string gtin, string? fwVersion = null, string? hwVersion = null, string? format = null, string? apiKey = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile", Method.Get);
            // gtin is always sent, even when null. The version and format filters are added only
            // when given.
            request.AddQueryParameter("gtin", gtin);
            // Null means the parameter is left out entirely, so the server's own default applies,
            // not an empty value.
            if(fwVersion != null) {
                request.AddQueryParameter("fwVersion", fwVersion);
            }
            if(hwVersion != null) {
                request.AddQueryParameter("hwVersion", hwVersion);
            }
            if(format != null) {
                request.AddQueryParameter("format", format);
            }

            // The body is returned as text whatever the format, text or xml.
            var response = await DownloadFileAsStringAsync(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by GTIN. Optionally limit the search by specifiying a version.
        /// </summary>
        /// <param name="gtin">GTIN of the device</param>
        /// <param name="fwVersion">Firmware version</param>
        /// <param name="hwVersion">Hardware version</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public TextFile GetDdFileBySearch(string gtin, string? fwVersion = null, string? hwVersion = null, string? format = null, string? apiKey = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile", Method.Get);
            request.AddQueryParameter("gtin", gtin);
            if(fwVersion != null) {
                request.AddQueryParameter("fwVersion", fwVersion);
            }
            if(hwVersion != null) {
                request.AddQueryParameter("hwVersion", hwVersion);
            }
            if(format != null) {
                request.AddQueryParameter("format", format);
            }

            var response = DownloadFileAsString(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by NAED.
        /// </summary>
        /// <param name="naed">NAED of the device (e.g. 0020-3812-567-130)</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public async Task<TextFile> GetDdFileByNaedAsync(string naed, string? format = null, string? apiKey = null)
        {
            // The NAED is placed into the path as given, for example 0020-3812-567-130. Values
            // that contain '/' change the route.
            var request = new RestRequest($"/ddstore/api/v1/ddfile/naed/{naed}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = await DownloadFileAsStringAsync(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by NAED.
        /// </summary>
        /// <param name="naed">NAED of the device (e.g. 0020-3812-567-130)</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public TextFile GetDdFileByNaed(string naed, string? format = null, string? apiKey = null)
        {
            var request = new RestRequest($"/ddstore/api/v1/ddfile/naed/{naed}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = DownloadFileAsString(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by modelId.
        /// </summary>
        /// <param name="modelId">Model ID of the device</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public async Task<TextFile> GetDdFileByModelIdAsync(string modelId, string? format = null, string? apiKey = null)
        {
            // The model ID is placed into the path as given, so path characters in it change the
            // route.
            var request = new RestRequest($"/ddstore/api/v1/ddfile/modelid/{modelId}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = await DownloadFileAsStringAsync(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by modelId.
        /// </summary>
        /// <param name="modelId">Model ID of the device</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public TextFile GetDdFileByModelId(string modelId, string? format = null, string? apiKey = null)
        {
            var request = new RestRequest($"/ddstore/api/v1/ddfile/modelid/{modelId}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = DownloadFileAsString(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by xmlRef ID.
        /// </summary>
        /// <param name="xmlref">xmlRef ID</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public async Task<TextFile> GetDdFileByRefAsync(string xmlref, string? format = null, string? apiKey = null)
        {
            // Shares the /ddfile prefix with /naed, /modelid and /family. A ref equal to "family"
            // reaches this route instead of the by-ref one.
            var request = new RestRequest($"/ddstore/api/v1/ddfile/{xmlref}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = await DownloadFileAsStringAsync(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for an XML file in the database by xmlRef ID.
        /// </summary>
        /// <param name="xmlref">xmlRef ID</param>
        /// <param name="format">Response format, text (default) or xml</param>
        public TextFile GetDdFileByRef(string xmlref, string? format = null, string? apiKey = null)
        {
            var request = new RestRequest($"/ddstore/api/v1/ddfile/{xmlref}", Method.Get);
            if(format != null) {
                request.AddQueryParameter("format", format);
            }
            var response = DownloadFileAsString(request, apiKey);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for information file in the database. (Serial, GTIN, Basic code,
        /// Model-Id, Naed, xmlRef, PicRef, FwVersion, HwVersion, FamilyOverrideId,
        /// etc.)
        /// </summary>
        public async Task<TextFile> GetFamilyFileAsync()
        {
            // No per-call key is possible here. Only the default key from DDStoreApi, if any, is
            // sent.
            var request = new RestRequest("/ddstore/api/v1/ddfile/family", Method.Get);
            var response = await DownloadFileAsStringAsync(request, null);
            return new TextFile(response);
        }

        /// <summary>
        /// Search for information file in the database. (Serial, GTIN, Basic code,
        /// Model-Id, Naed, xmlRef, PicRef, FwVersion, HwVersion, FamilyOverrideId,
        /// etc.)
        /// </summary>
        public TextFile GetFamilyFile()
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile/family", Method.Get);
            var response = DownloadFileAsString(request, null);
            return new TextFile(response);
        }

        /// <summary>
        ///
        /// Download small DDStore database containing only the most popular devices, mCare
        /// driver and the content of the DDP table (In Sqlite db format)
        /// </summary>
        public async Task<BinaryFile> GetSimpleDbAsync(string? curVersion = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile/simpledb", Method.Get);
            // Null leaves curVersion out, so the server decides which database version is sent.
            if(curVersion != null) {
                request.AddQueryParameter("curVersion", curVersion);
            }
            var response = await ExecuteRawAsync(request, null);
            return new BinaryFile(response);
        }

        /// <summary>
        ///
        /// Download small DDStore database containing only the most popular devices, mCare
        /// driver and the content of the DDP table (In Sqlite db format)
        /// </summary>
        public BinaryFile GetSimpleDb(string? curVersion = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile/simpledb", Method.Get);
            if(curVersion != null) {
                request.AddQueryParameter("curVersion", curVersion);
            }
            var response = ExecuteRaw(request, null);
            return new BinaryFile(response);
        }

        /// <summary>
        ///
        /// Download update file to DDStore database (In Sqlite db format). User have to
        /// provide a valid string (e.g 0.1 or 0) as current version. If no version provided,
        /// default string will be used (which will update db from beginning)
        /// </summary>
        public async Task<BinaryFile> DownloadDbUpdateAsync(string? curVersion = null)
        {
            // The async version sends any non-null curVersion, including "" or spaces.
            var request = new RestRequest("/ddstore/api/v1/ddfile/downloaddb", Method.Get);
            if(curVersion != null) {
                request.AddQueryParameter("curVersion", curVersion);
            }
            var response = await ExecuteRawAsync(request, null);
            return new BinaryFile(response);
        }

        /// <summary>
        ///
        /// Download update file to DDStore database (In Sqlite db format). User have to
        /// provide a valid string (e.g 0.1 or 0) as current version. If no version provided,
        /// default string will be used (which will update db from beginning)
        /// </summary>
        public BinaryFile DownloadDbUpdate(string? curVersion = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile/downloaddb", Method.Get);
            // The blocking version skips empty or whitespace versions, so "" here behaves like
            // null.
            if(!string.IsNullOrWhiteSpace(curVersion)) {
                request.AddQueryParameter("curVersion", curVersion);
            }
            var response = ExecuteRaw(request, null);
            return new BinaryFile(response);
        }

        /// <summary>
        /// Upload XML file to clients DDP table (SECURED) If the correct password and
        /// the xml file is correct it will insert the file to DDP table. Reminder : This
        /// function will only copy the xml file provided to the Clients DDP table, not
        /// it`s data to DDInfo Pattern : *.xml string Password: password from App Configuration
        /// Format : xml
        /// </summary>
        /// <param name="password"> </param>
        public async Task ImportDdFileAsync(string password, Stream moduleXml, Stream? feaXml = null)
        {
            // The password travels as a query parameter, so it appears in the request URL.
            var request = new RestRequest("/ddstore/api/v1/ddfile/import", Method.Post);
            request.AddQueryParameter("password", password);
            // The stream is read when the request is sent. It must stay open and positioned at the
            // start until the call returns, and the caller keeps ownership.
            request.AddFile("moduleXml", () => moduleXml, "module.xml");
            if(feaXml != null) {
                // fea.xml is optional. The part is added only when a stream is given.
                request.AddFile("feaXml", () => feaXml, "fea.xml");
            }
            // The reply body is ignored. Only a failure status matters, and it throws.
            await ExecuteAsync<object>(request, null);
        }

        /// <summary>
        /// Upload XML file to clients DDP table (SECURED) If the correct password and
        /// the xml file is correct it will insert the file to DDP table. Reminder : This
        /// function will only copy the xml file provided to the Clients DDP table, not
        /// it`s data to DDInfo Pattern : *.xml string Password: password from App Configuration
        /// Format : xml
        /// </summary>
        /// <param name="password"> </param>
        public void ImportDdFile(string password, Stream moduleXml, Stream? feaXml = null)
        {
            var request = new RestRequest("/ddstore/api/v1/ddfile/import", Method.Post);
            request.AddQueryParameter("password", password);
            request.AddFile("moduleXml", () => moduleXml, "module.xml");
            if(feaXml != null) {
                request.AddFile("feaXml", () => feaXml, "fea.xml");
            }
            Execute(request, null);
        }
    }
}
