/*
 * Adds an extension that registers the API key scheme under its default name, pairing the options
 * type with ApiKeyAuthenticationHandler and passing the caller's options delegate through.
 */
using Microsoft.AspNetCore.Authentication;
using DDStoreApi.Services.SecurityService;

namespace DDStoreApi.Services.SecurityService
{
    public static class AuthenticationBuilderExtensions
    {
        public static AuthenticationBuilder AddApiKeySupport(this AuthenticationBuilder authenticationBuilder, System.Action<ApiKeyAuthenticationOptions> options)
            => authenticationBuilder.AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationOptions.DefaultScheme, options);
    }
}
