using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using RentaVik.Common;
namespace OnlineServices
{
    /// <summary>
    /// Configuration class used when loading the TunerCloud module for instantiation. It is an XML file
    /// that is decoded into this class.
    /// </summary>
    [Serializable]
    public class CloudConfiguration
    {
        /// <summary>
        /// Static URL for the cloud services provided by the cloud module. It is the defaul URL for
        /// the driver download servicess.
        /// </summary>
        public const string TunerUrlRegular = "https://www.cloudportal.example";
        /// <summary>
        /// Static URL for the development of server services since this server instance is dynamically
        /// updated based on commits.
        /// </summary>
        public const string TunerUrlDev = "http://dev.cloudportal.example";


        /// <summary>
        /// Static URL for the staging of server services.
        /// </summary>
        public const string TunerUrlStaging = "https://staging.cloudportal.example";
        /// <summary>
        /// Local host URL used where testning is done locally.
        /// </summary>
        public const string TunerUrlLocal = "http://localhost:8000";


        /// <summary>
        /// This value disables the services provided by the cloud module
        /// </summary>
        public bool CloudEnabled { get; set; }
        /// <summary>
        /// Regular version for URL to Cloud-based Driver-download service.
        /// </summary>
        public string DriverCloudUrl { get; set; }
        /// <summary>
        /// Test version for URL to Cloud-based Driver-download service.
        /// </summary>
        public string DriverCloudUrlBeta { get; set; }
        /// <summary>
        /// Regular version for URL to Cloud-based Web API service.
        /// </summary>
        public string TunerApiUrl { get; set; }

        /// <summary>
        /// Test version for URL to Cloud-based Web API service.
        /// </summary>
        public string TunerApiUrlBeta { get; set; }
        /// <summary>
        /// Maximum time in seconds to wait for the session to open before notifying when using the Web API.
        /// </summary>
        public int MaxOpenSessionRetry { get; set; }
        /// <summary>
        /// Time in seconds before the HTTP client sends a connection timeout response.
        /// </summary>
        public int MaxConnectionTimeout { get; set; }
        /// <summary>
        /// The number of concurrent tasks and http connections that will be allowed 
        /// to be on in the cloud module library at one time
        /// </summary>
        public int MaxConcurrentConnections { get; set; }

        /// <summary>
        /// Enables logging if set
        /// </summary>
        public bool LogEnabled { get; set; }

        /// <summary>
        /// Indicates whether the instance information file for the cloud module has been flagged.
        /// </summary>
        public bool FileInitialCreated { get; set; }


        /// <summary>
        /// If true the URls from this configuration file and overides whatever is from the LogInReply.
        /// </summary>
        public bool CustomUrls { get; set; }
        /// <summary>
        /// Timeout for checking if a server is online in milliseconds.
        /// </summary>
        public int ServerCheckTimeout { get; set; }

        /// <summary>
        /// Parameter controlling how often to try to check if we have internet, in minutes. Setting to zero OR
        /// negative value will force re-check on every attempt.
        /// </summary>
        public int OverrideInternetCheck { get; set; }

        /// <summary>
        /// Sets the default Cloud URLs for the application.
        /// </summary>
        public void SetDefaultUrls()
        {
            // Driver download and Web API share one host; the beta fields point at staging rather
            // than the dev or local URLs.
            DriverCloudUrl = TunerUrlRegular;
            DriverCloudUrlBeta = TunerUrlStaging;
            TunerApiUrl = TunerUrlRegular;
            TunerApiUrlBeta = TunerUrlStaging;
        }

        /// <summary>
        /// Assigns Default Values for the configuration file.
        /// </summary>
        public void SetDefaults()
        {
            // Every value a missing XML element would leave at its default is set here;
            // OverrideInternetCheck is left at zero, which forces a re-check on every attempt.
            CloudEnabled = true;
            SetDefaultUrls();
            // Both the retry limit and the connection timeout are counted in seconds.
            MaxOpenSessionRetry = 4;
            MaxConnectionTimeout = 30;
            MaxConcurrentConnections = 30;
            LogEnabled = true;
            FileInitialCreated = false;
            CustomUrls = false;
            // ServerCheckTimeout is in milliseconds, so 10 * 1000 gives a ten-second check.
            ServerCheckTimeout = 10 * 1000;
        }

        /// <summary>
        /// Decodes the Specified text file into a CloudConfiguration object.
        /// </summary>
        /// <param name="text">Text to be decoded</param>
        /// <returns></returns>
        public static CloudConfiguration Decode(string text)
        {
            // XmlSerializer maps elements by public property name, so renaming a property breaks
            // reading existing configuration files.
            XmlSerializer serializer = new XmlSerializer(typeof(CloudConfiguration));
            // DTDs are ignored and no resolver is set, so the text cannot pull in external
            // entities or files.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
            {
                return (CloudConfiguration)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Encodes the CloudConfiguration object into an XML string to be input into a file.
        /// </summary>
        /// <returns></returns>
        public string Encode()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CloudConfiguration));
            // Utf8StringWriter is used so the XML declaration reports UTF-8 rather than the UTF-16
            // of a plain StringWriter.
            Utf8StringWriter writer = new Utf8StringWriter();
            serializer.Serialize(writer, this);
            return writer.ToString();
        }
    }
}
