/*
 * Turns each request's API-key and client-id headers into an authentication result by handing them
 * to ISecurityService.VerifyApiKey, and writes JSON problem-details bodies for 401 and 403
 * answers. The framework calls HandleAuthenticateAsync first; the challenge and forbidden handlers
 * run later and write only when the status code is still 200, so they never overwrite a status set
 * elsewhere.
 */
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using DDStoreApi.Services.SecurityService.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace DDStoreApi.Services.SecurityService
{
    /// <summary>
    /// Authenticates the X-API-KEY header (or the public key when none is sent) through the
    /// security service, as evvito's handler does; the principal carries the key's claims.
    /// </summary>
    public class ApiKeyAuthenticationHandler : AuthenticationHandler<ApiKeyAuthenticationOptions>
    {
        private const string _problemDetailsContentType = "application/problem+json";
        /// <summary>
        /// Key used when the request sends no X-API-KEY header, so header-less calls are verified
        /// like any other key.
        /// </summary>
        private const string _publicApiKey = "testkey";
        private const string _apiKeyHeaderName = "X-API-KEY";
        private const string _clientIdHeaderName = "X-CLIENT-ID";
        private readonly ISecurityService _securityService;

        public ApiKeyAuthenticationHandler(IOptionsMonitor<ApiKeyAuthenticationOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISecurityService securityService)
            : base(options, logger, encoder)
        {
            _securityService = securityService;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            Request.Headers.TryGetValue(_apiKeyHeaderName, out var apiKeyHeaderValues);
            // An empty header list falls back to the public key; a header with several values
            // makes SingleOrDefault throw.
            var providedApiKey = apiKeyHeaderValues.Any() ? apiKeyHeaderValues.SingleOrDefault() : _publicApiKey;

            Request.Headers.TryGetValue(_clientIdHeaderName, out var clientIdHeaderValues);
            // A missing header gives null, which fails any token that carries a ClientId claim.
            var providedClientId = clientIdHeaderValues.SingleOrDefault();

            var (isValidKey, claimsPrincipal) = _securityService.VerifyApiKey(providedApiKey, providedClientId);
            if (isValidKey)
            {
                // The ticket carries the principal built from the token's claims under this
                // handler's scheme name.
                var ticket = new AuthenticationTicket(claimsPrincipal, Options.Scheme);
                return Task.FromResult(AuthenticateResult.Success(ticket));
            }
            return Task.FromResult(AuthenticateResult.Fail("Invalid API Key provided."));
        }

        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            if (Response.StatusCode != 200)
                return;

            Response.StatusCode = 401;
            Response.ContentType = _problemDetailsContentType;
            var apiProblemDetails = new ProblemDetails
            {
                Type = "https://tools.ietf.org/html/rfc7235#section-3.1",
                Status = 401,
                Title = "Unauthorized",
                Instance = Context.Request.Path
            };
            // The body is the ProblemDetails as JSON, with Instance set to the request path so the
            // client sees which call was refused.
            await Response.WriteAsync(JsonConvert.SerializeObject(apiProblemDetails));
        }

        protected override async Task HandleForbiddenAsync(AuthenticationProperties properties)
        {
            if (Response.StatusCode != 200)
                return;

            Response.StatusCode = 403;
            Response.ContentType = _problemDetailsContentType;
            // Unlike the 401 body, this one adds a Detail text, since the caller was authenticated
            // but the operation is not allowed.
            var apiProblemDetails = new ProblemDetails
            {
                Type = "https://tools.ietf.org/html/rfc7231#section-6.5.3",
                Status = 403,
                Title = "Forbidden",
                Detail = "You are not allowed to execute the requested operation.",
                Instance = Context.Request.Path
            };
            await Response.WriteAsync(JsonConvert.SerializeObject(apiProblemDetails));
        }
    }
}
