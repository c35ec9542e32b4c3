using System;
using System.IO;
using System.Net.Http;
using System.Threading;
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
    /// project's own back end, evvito. The API key sent as X-API-KEY comes from the environment
    /// variable TUNERCLOUD_APIKEY.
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

        // evvito serves no route that takes programming data or programming results, nor one that
        // hands out the on-prem family database: these calls send nothing and say so.
        public static bool UploadProgrammingData(LuminaireDescriptionData luminaire) => false;

        public static bool UploadProgrammingResult(ProgrammedEcgData result) => false;

        public static DbUpdateResult CloudUpdateFamilyOnPremDatabase(string currentVersion, out byte[] database, CancellationTokenSource cancelSource = null)
        {
            database = null;
            return DbUpdateResult.UpdateError;
        }
    }
}
