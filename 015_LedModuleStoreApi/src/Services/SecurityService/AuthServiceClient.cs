/*
 * Resolves an API key to the text the auth service returns for it. The typed client's base address
 * is built from the VARIANT environment variable in the constructor, so that variable must be set
 * before the client is created. When the onprem setting is true, VerifyKey returns a fixed string
 * and makes no HTTP call.
 */
using LedModuleStoreApi.Services.SecurityService.Contracts;

namespace LedModuleStoreApi.Services.SecurityService;

/// <summary>
/// Asks the auth service for the token (JWT) of an API key.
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

        // The key is escaped for the query string, and the response body is returned whatever the
        // status code; SecurityService then decides whether it is a valid token.
        var response = _httpClient.GetAsync($"/t4tauth/api/v1/validation?apiKey={Uri.EscapeDataString(apiKey)}").Result;
        return response.Content.ReadAsStringAsync().Result;
    }
}
