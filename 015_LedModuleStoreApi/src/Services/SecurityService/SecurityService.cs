/*
 * Verifies an API key by first checking a process-wide cache of tokens and asking the auth service
 * only when no cached token still validates. The claims of a validated token become the principal,
 * and a cached token that no longer validates is removed and fetched again. If the token carries a
 * ClientId claim, the key counts as valid only when the caller's client id equals that claim.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using LedModuleStoreApi.Services.SecurityService.Contracts;
using Microsoft.IdentityModel.Tokens;

namespace LedModuleStoreApi.Services.SecurityService;

/// <summary>
/// Verifies an API key through the auth service and turns its token into the caller's claims.
/// </summary>
public class SecurityService : ISecurityService
{
    private readonly IAuthServiceClient _authServiceClient;
    private readonly ILogger _logger;

    // static, so the tokens are cached across requests
    private static readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
    private const string ClientIdClaim = "ClientId";

    public SecurityService(IAuthServiceClient authServiceClient, ILogger<SecurityService> logger)
    {
        _authServiceClient = authServiceClient;
        _logger = logger;
    }

    public (bool isVerified, ClaimsPrincipal? claimsPrincipal) VerifyApiKey(string apiKey, string clientId)
    {
        ClaimsPrincipal? principal = null;
        // A cached token is checked again on every call because it may have expired since it was
        // stored.
        if (_tokens.TryGetValue(apiKey, out var token))
        {
            principal = ValidatedJwtClaims(token);
            if (principal == null) // expired or invalid
                _tokens.TryRemove(apiKey, out _);
        }

        if (principal == null)
        {
            token = _authServiceClient.VerifyKey(apiKey);
            principal = ValidatedJwtClaims(token);
            // Only tokens that validate are cached, so a key that fails asks the auth service
            // again on each request.
            if (principal != null)
                _tokens[apiKey] = token;
        }

        // A token issued for one client (cloud/mobile/desktop) is only valid with that client's id.
        var isValid = principal != null;
        if (isValid && principal!.Claims.Any(x => x.Type == ClientIdClaim))
        {
            // Single throws if the token carries more than one ClientId claim.
            var jwtClientId = principal.Claims.Single(x => x.Type == ClientIdClaim).Value;
            // A request without an X-CLIENT-ID header passes null, which never equals the claim
            // value, so the key is rejected.
            isValid = jwtClientId == clientId;
            if (!isValid)
                _logger.LogWarning($"Attempt to use key provided for a frontend access in a different application by client \"{clientId}\".");
        }

        return (isValid, principal);
    }

    private static ClaimsPrincipal? ValidatedJwtClaims(string jwt)
    {
        // The token must have an expiry that has not passed. Issuer, audience and signing key are
        // not checked, and the signature validator only parses the token.
        var validationParameters = new TokenValidationParameters
        {
            RequireSignedTokens = false,
            RequireExpirationTime = true,
            ValidateLifetime = true,
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateIssuerSigningKey = false,
            SignatureValidator = (token, parameters) => new JwtSecurityToken(token)
        };

        // Any exception from parsing or validation, such as one for an expired token, makes the
        // result null.
        try
        {
            return new JwtSecurityTokenHandler().ValidateToken(jwt, validationParameters, out _);
        }
        catch
        {
            return null;
        }
    }
}
