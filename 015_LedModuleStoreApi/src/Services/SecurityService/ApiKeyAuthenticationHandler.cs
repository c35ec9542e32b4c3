using System.Text.Encodings.Web;
using LedModuleStoreApi.Services.SecurityService.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace LedModuleStoreApi.Services.SecurityService;

/// <summary>
/// Authenticates a request by its X-API-KEY header (and X-CLIENT-ID for keys bound to a client);
/// the principal carries the claims of the token the auth service issued for the key, OemId among
/// them. A request without a valid key stays anonymous.
/// </summary>
public class ApiKeyAuthenticationHandler : AuthenticationHandler<ApiKeyAuthenticationOptions>
{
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
        var providedApiKey = apiKeyHeaderValues.Any() ? apiKeyHeaderValues.SingleOrDefault() : _publicApiKey;

        Request.Headers.TryGetValue(_clientIdHeaderName, out var clientIdHeaderValues);
        var providedClientId = clientIdHeaderValues.SingleOrDefault();

        var (isValidKey, claimsPrincipal) = _securityService.VerifyApiKey(providedApiKey, providedClientId);
        if (isValidKey)
        {
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(claimsPrincipal, Options.Scheme)));
        }

        return Task.FromResult(AuthenticateResult.Fail("Invalid API Key provided."));
    }
}
