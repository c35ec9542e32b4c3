/*
 * Sends device-description or raw XML content to an external conversion service over HTTP and
 * returns the service's text reply; it also reads the service's version. The constructor sets the
 * client's base address once, so every request uses a relative path. Each call blocks on the async
 * HTTP methods through .Result. A reply that is not OK becomes an exception carrying the response
 * body, except in GetVersion, which falls back to "unknown".
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using evvito.Middlewares;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService
{
    public class DDf2FFServiceClient : IDDf2FFServiceClient
    {
        private readonly HttpClient _httpClient;
        public IConfiguration _configuration;

        public DDf2FFServiceClient(HttpClient httpClient, IConfiguration configuration)
        { 
            _httpClient = httpClient;
            _configuration = configuration;
            // BaseAddress has to be set before the first request is sent, so it is assigned here
            // from the configuration stored just above.
            _httpClient.BaseAddress = new Uri(GetAuthServiceClientUrl());
        }

        /// <summary>
        /// Returns localhost:5005 when the boolean onprem setting is true. Otherwise it builds the
        /// host name from the VARIANT environment variable, which appears twice in the name, and
        /// uses port 8000.
        /// </summary>
        private string GetAuthServiceClientUrl()
        {
            bool onPrem = _configuration.GetValue<bool>("onprem");
            if (onPrem)
            {
                return "http://localhost:5005";
            }

            string variant = Environment.GetEnvironmentVariable("VARIANT")!;
            return $"http://{variant}-ddf2ffservice-back.{variant}-ddf2ffservice:8000";
        }

        public string ConvertDDFile2FeatureFile(string content, bool family = false)
        {
            var requestUri = "/ddf2ff";
            // With family true the request goes to /ddf2ff?option=family; otherwise it goes to
            // plain /ddf2ff.
            if (family)
            {
                requestUri += "?option=family";
            }

            HttpResponseMessage response = _httpClient.PostAsync(requestUri,
                new StringContent(content, Encoding.UTF8, "application/xml")
            ).Result;

            // Any status other than 200, including other 2xx codes, becomes
            // ProductionFileInvalidException with the response body appended to the message.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string errorMsg = "An error happened during importing the file. " + response.Content.ReadAsStringAsync().Result;
                throw new ProductionFileInvalidException(errorMsg);
            }

            return response.Content.ReadAsStringAsync().Result;
        }

        public string ConvertRawFile2FeatureFile(string content)
        {
            // The API key of the current request context is sent in the X-API-KEY header. Headers
            // set on this request message apply only to this call and leave the shared client's
            // defaults unchanged.
            string apiKey = HttpContextMW.GetCurrentApiKey();

            var requestUri = "/ddf2ff?option=raw";

            using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                request.Content = new StringContent(content, Encoding.UTF8, "application/xml");
                request.Headers.Add("X-API-KEY", apiKey);

                HttpResponseMessage response = _httpClient.SendAsync(request).Result;

                // A 400 reply is reported as an unknown device, with the raw body as the message.
                // Every other status that is not 200 becomes RawImportException.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new RawImportUnknownDeviceException(response.Content.ReadAsStringAsync().Result);
                }
                else if (response.StatusCode != HttpStatusCode.OK)
                {
                    string errorMsg = "An error happened during raw import of the file. " +
                        response.Content.ReadAsStringAsync().Result;

                    throw new RawImportException(errorMsg);
                }

                return response.Content.ReadAsStringAsync().Result;
            }
        }

        public string GetVersion()
        {
            var requestUri = "/ddf2ff/ping";
            HttpResponseMessage response = _httpClient.GetAsync(requestUri).Result;

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return "unknown";
            }
            else
            {
                string versionPattern = response.Content.ReadAsStringAsync().Result;
                // Returns the ping body from its 21st character on, dropping the first 20
                // characters.
                return versionPattern.Substring(20);
            }
        }
    }
}
