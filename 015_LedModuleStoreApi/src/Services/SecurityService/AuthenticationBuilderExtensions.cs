/*
 * Registers ApiKeyAuthenticationHandler under the fixed "API Key" scheme name, which Startup sets
 * as the default authenticate and challenge scheme.
 */
using Microsoft.AspNetCore.Authentication;

namespace LedModuleStoreApi.Services.SecurityService;

public static class AuthenticationBuilderExtensions
{
    public static AuthenticationBuilder AddApiKeySupport(this AuthenticationBuilder authenticationBuilder, Action<ApiKeyAuthenticationOptions> options)
    {
        return authenticationBuilder.AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(
            ApiKeyAuthenticationOptions.DefaultScheme, options);
    }
}
