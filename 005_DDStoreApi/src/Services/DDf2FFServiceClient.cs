/*
 * Sends DD file XML to an external conversion service over HTTP and returns the feature file text
 * it produces. One HttpClient is shared by every instance, and its base address is fixed when the
 * type is first used.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Text;

namespace DDStoreApi.Services
{
    public class DDf2FFServiceClient : DDStoreApi.Services.Contracts.IDDf2FFServiceClient
    {
        private static readonly HttpClient _httpClient = new HttpClient() { BaseAddress = new Uri(GetAuthServiceClientUrl()) };

        private static string GetAuthServiceClientUrl()
        {
            string variant = Environment.GetEnvironmentVariable("VARIANT");
            return $"http://{variant}-ddf2ffservice-back.{variant}-ddf2ffservice:8000";
        }
        public string ConvertDDFile2FeatureFile(string content, bool family = false)
        {
            var url = "/ddf2ff";
            if (family)
            {
                url += "?option=family";
            }
            // Blocks on .Result, so the calling thread waits for the whole response; any status
            // other than 200 becomes a ProductionFileInvalidException carrying the response body.
            var response = _httpClient.PostAsync(url, new StringContent(content, Encoding.UTF8, "application/xml")).Result;
            if ( response.StatusCode != HttpStatusCode.OK)
            {
                var error = "An error happened during importing the file. " + response.Content.ReadAsStringAsync().Result;
                throw new ProductionFileInvalidException(error);
            }
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
