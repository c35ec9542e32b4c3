/*
 * Registers ApiKeyAuthenticationHandler under the fixed "API Key" scheme name. The caller's
 * delegate configures the options, and the builder is returned for chaining.
 */
using Microsoft.AspNetCore.Authentication;
using System;

namespace evvito.Services.SecurityService;

public static class AuthenticationBuilderExtensions
{
    public static AuthenticationBuilder AddApiKeySupport(this AuthenticationBuilder authenticationBuilder, Action<ApiKeyAuthenticationOptions> options)
    {
        var builder = authenticationBuilder.AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(
            ApiKeyAuthenticationOptions.DefaultScheme, options);

        return builder;
    }
}
