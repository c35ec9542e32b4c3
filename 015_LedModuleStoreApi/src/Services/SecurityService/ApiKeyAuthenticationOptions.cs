/*
 * Options of the API-key scheme: Scheme always returns the fixed scheme name under which
 * AddApiKeySupport registers the handler.
 */
using Microsoft.AspNetCore.Authentication;

namespace LedModuleStoreApi.Services.SecurityService;

public class ApiKeyAuthenticationOptions : AuthenticationSchemeOptions
{
    public const string DefaultScheme = "API Key";

    public string Scheme
    {
        get { return DefaultScheme; }
    }

    public string AuthenticationType = DefaultScheme;
}
