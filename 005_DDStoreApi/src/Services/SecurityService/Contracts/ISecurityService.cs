/*
 * Checks an API key against a client id, returning success and a claims principal.
 */
using System.Security.Claims;

namespace DDStoreApi.Services.SecurityService.Contracts
{
    public interface ISecurityService
    {
        (bool, ClaimsPrincipal) VerifyApiKey(string apiKey, string clientId);
    }
}
