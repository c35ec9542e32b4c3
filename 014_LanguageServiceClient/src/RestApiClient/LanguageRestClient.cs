/*
 * Sends GET requests to the translator endpoints through RestSharp, built from either a base URL
 * or a supplied HttpClient. A translation lookup returns null on any status other than 200 or on a
 * null body, so the caller falls back and skips caching. A version lookup returns a fixed message
 * instead. Both failure paths log the status, the error and the request URIs to the console.
 */
using System;
using System.Threading.Tasks;
using RestSharp;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace LanguageServiceClient.RestApiClient
{
    public class LanguageRestClient
    {
        private RestClient _restClient;

        public LanguageRestClient(string url)
        {
            _restClient = new RestClient(url);
        }

        public LanguageRestClient(HttpClient httpClient)
        {
            _restClient = new RestClient(httpClient);
        }

        public async Task<string?> GetTranslation(string engStr, string localeStr)
        {
            // The eng and locale values go out as request parameters; LanguageService has already
            // trimmed the English text.
            var request = new RestRequest("t4ttranslator/translatestr").AddParameter("eng", engStr).AddParameter("locale", localeStr);

            RestResponse response = await _restClient.GetAsync(request);

            if (response.StatusCode == HttpStatusCode.OK && !(response.Content  is null))
            {
                // A JSON string body is decoded with its escapes; any other body has spaces and
                // double quotes stripped from both ends.
                var content = response.Content.Trim();
                return content.StartsWith("\"") ? JsonSerializer.Deserialize<string>(content) : content.Trim(new [] { ' ', '"' });
            }
            Console.WriteLine($"LanguageRestClient: Failed to get translation. Status = {response.StatusCode} Error: {response.ErrorMessage}");
            Console.WriteLine($"Uri: {_restClient.BuildUri(response.Request)}");
            Console.WriteLine($"ResponseUri: {response.ResponseUri}");
            return null;
        }
        public async Task<string> GetVersion()
        {
            var request = new RestRequest("t4ttranslator/version");

            RestResponse response = await _restClient.GetAsync(request);

            if (response.StatusCode == HttpStatusCode.OK && !(response.Content is null))
            {
                // There is no JSON decoding here, so escape sequences in the version body stay
                // exactly as sent.
                return response.Content.Trim(new[] { ' ', '"' });
            }
            Console.WriteLine($"LanguageRestClient: Failed to get translation. Status = {response.StatusCode} Error: {response.ErrorMessage}");
            Console.WriteLine($"Uri: {_restClient.BuildUri(response.Request)}");
            Console.WriteLine($"ResponseUri: {response.ResponseUri}");
            return "version not found";
        }
    }
}
