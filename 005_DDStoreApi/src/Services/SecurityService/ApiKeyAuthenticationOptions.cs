/*
 * Options for the API key authentication scheme; both the scheme name and the authentication type
 * are the fixed string "API Key".
 */
using Microsoft.AspNetCore.Authentication;

namespace DDStoreApi.Services.SecurityService
{
    public class ApiKeyAuthenticationOptions : AuthenticationSchemeOptions
    {
        public const string DefaultScheme = "API Key";
        public string Scheme => DefaultScheme;
        public string AuthenticationType = DefaultScheme;
    }
}
