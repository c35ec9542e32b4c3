/*
 * The requirement's check is delegated to ISecurityService.VerifyProjectOwner. Its synchronous
 * answer is wrapped in a completed task so the handler can await it.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using evvito.Services.SecurityService.Contracts;

namespace evvito.Services.SecurityService;

public class ProjectOwnershipRequirement : IAuthorizationRequirement
{
    public async Task<bool> Pass(ISecurityService securityService, long projectId, string userId)
    {
        var result = securityService.VerifyProjectOwner(projectId, userId);
        return await Task.FromResult(result);
    }
}
