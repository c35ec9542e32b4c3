using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RentaVik.Common;
using RentaVik.Importers;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace OnlineServices
{
    /// <summary>
    /// The cloud module (missing from the first commit, written from its callers in 007 and 023).
    /// It reads the CloudConfiguration file in ConfigPath, creating it with the defaults, and hands out
    /// the shared HTTP client and the base URL of the cloud portal, which is TunerApiUrl: the
    /// project's own back end, evvito, or for the programming uploads the stubs/cloudportal
    /// stand-in. The API key sent as X-API-KEY comes from the environment variable TUNERCLOUD_APIKEY.
    /// </summary>
    public static class TunerCloud
    {
        public static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tuner4TRONIC", "RentaVik4");

        private static string ConfigurationFilePath => Path.Combine(ConfigPath, "CloudConfiguration.xml");

        public static CloudConfiguration Configuration { get; private set; }

        public static HttpClient HttpInstance { get; private set; }

        public static string TunerCloudBase => Configuration?.TunerApiUrl ?? "";

        public static bool IsCloudEnabled => Configuration != null && Configuration.CloudEnabled;

        public static string ApiKeySecret => Environment.GetEnvironmentVariable("TUNERCLOUD_APIKEY") ?? "";

        /// <summary>
        /// The company the user session belongs to; empty until a session sets it.
        /// </summary>
        public static string CompanyID { get; set; } = "";

        /// <summary>
        /// Loads the configuration and creates the HTTP client once; later calls keep both.
        /// </summary>
        public static void InitInstance()
        {
            if (Configuration != null)
                return;

            CloudConfiguration config = null;
            try
            {
                if (File.Exists(ConfigurationFilePath))
                    config = CloudConfiguration.Decode(File.ReadAllText(ConfigurationFilePath));
            }
            catch { }

            if (config == null)
            {
                config = new CloudConfiguration();
                config.SetDefaults();
                WriteConfiguration(config);
            }

            Configuration = config;
            HttpInstance = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = Math.Max(1, config.MaxConcurrentConnections) })
            {
                Timeout = TimeSpan.FromSeconds(config.MaxConnectionTimeout > 0 ? config.MaxConnectionTimeout : 100)
            };
        }

        public static void WriteConfiguration(CloudConfiguration config)
        {
            Configuration = config;
            try
            {
                Directory.CreateDirectory(ConfigPath);
                File.WriteAllText(ConfigurationFilePath, config.Encode());
            }
            catch { }
        }

        public static void SetCloudEnable(bool isEnable)
        {
            InitInstance();
            Configuration.CloudEnabled = isEnable;
            WriteConfiguration(Configuration);
        }

        /// <summary>
        /// The session of this run of the tool; evvito has no session route, so it is made here.
        /// </summary>
        public static string SessionID { get; private set; } = "";

        public static void CreateUserSession()
        {
            InitInstance();
            SessionID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Sends the luminaire's programming data (ProgrammingDataAPIParameters, under the reported
        /// name and the tool's version) to the portal's programmingdata route.
        /// </summary>
        public static bool UploadProgrammingData(LuminaireDescriptionData luminaire) =>
            Upload("programmingdata", () => new ProgrammingDataAPIParameters(luminaire, ReportedName, Assembly.GetEntryAssembly()?.GetName().Version?.ToString()));

        /// <summary>
        /// Sends one programmed driver's result, with this machine, session and company, to the
        /// portal's programmingresults route.
        /// </summary>
        public static bool UploadProgrammingResult(ProgrammedEcgData result) => Upload("programmingresults", () =>
        {
            var upload = new ProgrammingResultsApi();
            upload.InitFromResult(result);
            upload.InitSessionData(Utils.GetMachineId(), SessionID, CompanyID);
            return upload;
        });

        /// <summary>
        /// POSTs the body as JSON with the API key to zenbevio/api/v1/{route} at TunerApiUrl; true
        /// when the portal took it. Nothing is sent while the cloud is off.
        /// </summary>
        private static bool Upload(string route, Func<object> body)
        {
            InitInstance();
            if (!IsCloudEnabled)
                return false;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{TunerCloudBase.TrimEnd('/')}/zenbevio/api/v1/{route}")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(body()), Encoding.UTF8, "application/json")
                };
                request.Headers.Add("X-API-KEY", ApiKeySecret);
                using var reply = HttpInstance.Send(request);
                return reply.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the on-prem family database update from the DD store
        /// (GET ddstore/api/v1/ddfile/downloaddb?curVersion=), as the simple database below.
        /// </summary>
        public static DbUpdateResult CloudUpdateFamilyOnPremDatabase(string currentVersion, out byte[] database, CancellationToken cancel = default) =>
            DownloadDatabase("downloaddb", currentVersion, out database, cancel);

        // Called by the WPF apps 032 and 035.
        public static event Action EventUserIsConnected;
        public static event Action EventDriverCloudIsReady;
        public static event Action EventDriverCloudFailure;

        /// <summary>
        /// The product name the tool reports itself under (sent as User-Agent).
        /// </summary>
        public static string ReportedName { get; private set; } = "";

        public static void ChangeReportedName(string name)
        {
            InitInstance();
            ReportedName = name ?? "";
            HttpInstance.DefaultRequestHeaders.UserAgent.Clear();
            HttpInstance.DefaultRequestHeaders.UserAgent.TryParseAdd(ReportedName);
        }

        public static bool IsInternetAvailable { get; private set; }

        private static DateTime lastInternetCheck = DateTime.MinValue;

        /// <summary>
        /// Asks the cloud portal (TunerApiUrl) whether it answers at all, within ServerCheckTimeout;
        /// the result is kept for OverrideInternetCheck minutes (zero or less: checked every time).
        /// </summary>
        public static void CheckInternetAvailable()
        {
            InitInstance();
            if (Configuration.OverrideInternetCheck > 0 && DateTime.Now - lastInternetCheck < TimeSpan.FromMinutes(Configuration.OverrideInternetCheck))
                return;
            IsInternetAvailable = ServerAnswers(TunerCloudBase);
            lastInternetCheck = DateTime.Now;
        }

        private static bool ServerAnswers(string url)
        {
            try
            {
                using var cancel = new CancellationTokenSource(Configuration.ServerCheckTimeout > 0 ? Configuration.ServerCheckTimeout : 10000);
                using var reply = HttpInstance.GetAsync(url, cancel.Token).GetAwaiter().GetResult();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the cloud portal and the driver cloud (DriverCloudUrl, the DD store) and raises
        /// EventUserIsConnected and EventDriverCloudIsReady when both answer, else EventDriverCloudFailure.
        /// </summary>
        public static void StartDriverCloudConnection()
        {
            InitInstance();
            if (IsCloudEnabled && ServerAnswers(TunerCloudBase) && ServerAnswers(Configuration.DriverCloudUrl))
            {
                EventUserIsConnected?.Invoke();
                EventDriverCloudIsReady?.Invoke();
            }
            else
            {
                EventDriverCloudFailure?.Invoke();
            }
        }

        /// <summary>
        /// Fetches the Simple Programming Tool database from the DD store
        /// (GET ddstore/api/v1/ddfile/simpledb?curVersion=): 200 with the zip when the store holds a
        /// newer one, 204 when the client is up to date.
        /// </summary>
        public static DbUpdateResult CloudUpdateSimpleProgrammingToolDatabase(string currentVersion, out byte[] database, CancellationToken cancel = default) =>
            DownloadDatabase("simpledb", currentVersion, out database, cancel);

        private static DbUpdateResult DownloadDatabase(string route, string currentVersion, out byte[] database, CancellationToken cancel)
        {
            InitInstance();
            database = null;
            try
            {
                var url = $"{Configuration.DriverCloudUrl?.TrimEnd('/')}/ddstore/api/v1/ddfile/{route}?curVersion={Uri.EscapeDataString(currentVersion ?? "")}";
                using var reply = HttpInstance.GetAsync(url, cancel).GetAwaiter().GetResult();
                if (reply.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return DbUpdateResult.AlreadyUptoDate;
                if (!reply.IsSuccessStatusCode)
                    return DbUpdateResult.UpdateError;
                database = reply.Content.ReadAsByteArrayAsync(cancel).GetAwaiter().GetResult();
                return DbUpdateResult.UpdateAvailable;
            }
            catch
            {
                return DbUpdateResult.UpdateError;
            }
        }

        /// <summary>
        /// Sends a readback (.osrtur bytes) to the portal's projects/copyfromdriver, which returns a
        /// production file for the same values; false with the portal's answer in error otherwise.
        /// </summary>
        public static bool GetCopyFromReadback(byte[] readback, out byte[] productionFile, out string error)
        {
            InitInstance();
            productionFile = null;
            try
            {
                using var content = new MultipartFormDataContent();
                content.Add(new ByteArrayContent(readback), "pf", "readback.osrtur");
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{TunerCloudBase.TrimEnd('/')}/zenbevio/api/v1/projects/copyfromdriver") { Content = content };
                request.Headers.Add("X-API-KEY", ApiKeySecret);
                using var reply = HttpInstance.Send(request);
                if (!reply.IsSuccessStatusCode)
                {
                    error = $"{(int)reply.StatusCode}: {reply.Content.ReadAsStringAsync().GetAwaiter().GetResult()}";
                    return false;
                }
                productionFile = reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Downloads the production file a tuner4tronic:// link names: GET url?sn=&amp;key= with the API
        /// key; null with the reason in error when it fails.
        /// </summary>
        public static byte[] DownloadProdutctionFile(int sn, string url, string passKey, out string error)
        {
            InitInstance();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{url}{(url.Contains('?') ? "&" : "?")}sn={sn}&key={Uri.EscapeDataString(passKey ?? "")}");
                request.Headers.Add("X-API-KEY", ApiKeySecret);
                using var reply = HttpInstance.Send(request);
                if (!reply.IsSuccessStatusCode)
                {
                    error = $"{(int)reply.StatusCode}: {reply.Content.ReadAsStringAsync().GetAwaiter().GetResult()}";
                    return null;
                }
                error = "";
                return reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }
}
