/*
 * Authorizes access to one project. It requires an authenticated user and an MVC authorization
 * filter context. It takes the user's OemId claim and a project id from the route or query string,
 * then asks ISecurityService, through ProjectOwnershipRequirement, whether that user owns the
 * project. A refusal is logged and answered with a 404 problem body, so a project the caller does
 * not own looks the same as one that does not exist.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using evvito.Services.SecurityService.Contracts;

namespace evvito.Services.SecurityService;

public class ProjectOwnershipAuthorizationHandler : AuthorizationHandler<ProjectOwnershipRequirement>
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ISecurityService _securityService;
    private readonly ILogger _logger;

    public ProjectOwnershipAuthorizationHandler(ISecurityService securityService, IHttpContextAccessor contextAccessor, ILogger<ProjectOwnershipAuthorizationHandler> logger)
    {
        _contextAccessor = contextAccessor;
        _securityService = securityService;
        _logger = logger;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, ProjectOwnershipRequirement requirement)
    {
        if (!context.User.Identity.IsAuthenticated)
        {
            context.Fail();
            return;
        }

        // Route and query data are read from the MVC filter context, so any other resource type
        // fails the requirement.
        if (context.Resource is not AuthorizationFilterContext filterContext)
        {
            context.Fail();
            return;
        }

        // Single throws if the principal has no OemId claim or has more than one.
        var userId = context.User.Claims.Single(x => x.Type == "OemId").Value;
        var projectId = ExtractProjectId(filterContext);

        if (await requirement.Pass(_securityService, projectId, userId))
        {
            context.Succeed(requirement);
            return;
        }

        _logger.LogWarning($"User \"{userId}\" attempted to access non owned project \"{projectId}\"");

        // The 404 body is written here, before the requirement is failed.
        await Return404Status(filterContext);
        context.Fail();
    }

    private static async Task Return404Status(AuthorizationFilterContext filterContext)
    {
        filterContext.HttpContext.Response.StatusCode = 404;
        filterContext.HttpContext.Response.ContentType = "application/problem+json";
        var apiProblemDetails = new ProblemDetails
        {
            Type = "https://tools.ietf.org/html/rfc7231#section-6.5.4",
            Status = 404,
            Title = "Not Found",
            Instance = filterContext.HttpContext.Request.Path
        };
        await filterContext.HttpContext.Response.WriteAsync(JsonConvert.SerializeObject(apiProblemDetails));
    }

    private long ExtractProjectId(AuthorizationFilterContext context)
    {
        // -1 means neither source supplied an id. A present value that is not a valid long becomes
        // 0, because TryParse sets its out value to 0 on failure.
        var projectId = -1L;
        if (context.RouteData.Values.Any(x => x.Key == "id"))
        {
            // A route value "id" takes precedence over the query string. A route value that is not
            // a string turns into null through as, and null parses to 0.
            long.TryParse(context.RouteData.Values["id"] as string, out projectId);
        }
        else if (context.HttpContext.Request.Query.ContainsKey("projectId"))
        {
            var projectIdString = context.HttpContext.Request.Query["projectId"].ToString();
            long.TryParse(projectIdString, out projectId);
        }

        return projectId;
    }
}
