/*
 * Calls the auth service's key validation endpoint at a host name built from the VARIANT
 * environment variable. When the "onprem" setting is true, the call is skipped and a fixed string
 * is returned.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using evvito.Services.SecurityService.Contracts;

namespace evvito.Services.SecurityService;

public class AuthServiceClient: IAuthServiceClient
{
    private readonly HttpClient _httpClient;
    public IConfiguration _configuration;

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
        // A missing "onprem" setting reads as false, so the remote call is made.
        var isOnPrem = _configuration.GetValue<bool>("onprem");
        if(isOnPrem)
        {
            return "ONPREM_TOKEN_PLACEHOLDER";
        }

        // Blocks on both async calls and returns the raw response body as a string.
        var response = _httpClient.GetAsync($"/t4tauth/api/v1/validation?apiKey={apiKey}").Result;
        return response.Content.ReadAsStringAsync().Result;
    }
}
