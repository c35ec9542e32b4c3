using System;
using System.Net.Http;
using DDStoreApi.Services.SecurityService.Contracts;
using Microsoft.Extensions.Configuration;

namespace DDStoreApi.Services.SecurityService
{
    /// <summary>
    /// Asks the auth service for the JWT of an API key (as evvito's AuthServiceClient); the host is
    /// built from VARIANT, and on-premises runs ("onprem") get a placeholder that validates as no
    /// token.
    /// </summary>
    public class AuthServiceClient : IAuthServiceClient
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public AuthServiceClient(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _httpClient.BaseAddress = new Uri(GetAuthServiceClientUrl());
        }

        private static string GetAuthServiceClientUrl()
        {
            var variant = Environment.GetEnvironmentVariable("VARIANT");
            return "http://" + variant + "-authservice-back." + variant + "-authservice:5326";
        }

        public string VerifyKey(string apiKey)
        {
            if (_configuration.GetValue<bool>("onprem"))
            {
                return "ONPREM_TOKEN_PLACEHOLDER";
            }

            var response = _httpClient.GetAsync($"/t4tauth/api/v1/validation?apiKey={Uri.EscapeDataString(apiKey)}").Result;
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
