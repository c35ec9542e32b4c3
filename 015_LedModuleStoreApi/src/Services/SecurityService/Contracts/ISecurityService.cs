/*
 * Contracts for API-key checks: VerifyKey maps a key to a string, and VerifyApiKey pairs a
 * verified flag with an optional ClaimsPrincipal.
 */
using System.Security.Claims;

namespace LedModuleStoreApi.Services.SecurityService.Contracts
{ 
    public interface IAuthServiceClient
    {
        public string VerifyKey(string apiKey);
    }

    public interface ISecurityService
    {
        (bool isVerified, ClaimsPrincipal? claimsPrincipal) VerifyApiKey(string apiKey, string clientId);
    }
}
