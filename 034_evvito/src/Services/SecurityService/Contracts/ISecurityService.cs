/*
 * Declares ownership checks for projects and drivers, plus an API key check that returns a success
 * flag with a ClaimsPrincipal.
 */
using System.Security.Claims;

namespace evvito.Services.SecurityService.Contracts;

public interface ISecurityService
{
    bool VerifyProjectOwner(long projectId, string ownerId);
    bool VerifyProjectAndDriverOwner(long projectId, long driverId, string ownerId);
    (bool, ClaimsPrincipal) VerifyApiKey(string apiKey, string clientId);
}
