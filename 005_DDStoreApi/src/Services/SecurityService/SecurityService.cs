/*
 * Decides whether an API key is valid by turning it into a token through IAuthServiceClient and
 * reading the token's claims, keeping each accepted token in a process-wide cache keyed by API
 * key. VerifyApiKey tries the cached token first, drops it when it no longer validates (for
 * instance after expiry), and then asks the auth service again. A token that carries a ClientId
 * claim is accepted only when the caller's client id matches it.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using DDStoreApi.Services.SecurityService.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace DDStoreApi.Services.SecurityService
{
    /// <summary>
    /// Checks an API key through the auth service's JWT, as evvito's SecurityService does.
    /// </summary>
    public class SecurityService : ISecurityService
    {
        private readonly IAuthServiceClient _authServiceClient;
        private readonly ILogger _logger;

        // static for cache efficiency
        static ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        readonly string ClientIdClaim = "ClientId";

        public SecurityService(IAuthServiceClient authServiceClient, ILogger<SecurityService> logger)
        {
            _authServiceClient = authServiceClient;
            _logger = logger;
        }

        public (bool, ClaimsPrincipal) VerifyApiKey(string apiKey, string clientId)
        {
            ClaimsPrincipal principal = null;
            // A cached token is used while it still validates.
            if (_tokens.TryGetValue(apiKey, out var token))
            {
                principal = ValidatedJwtClaims(token);
                if (principal == null)
                    _tokens.TryRemove(apiKey, out _);
            }

            if (principal == null)
            {
                // The auth service is asked on every cache miss; a refused key is not cached, so
                // each later call with it asks again.
                token = _authServiceClient.VerifyKey(apiKey);
                principal = ValidatedJwtClaims(token);
                if (principal != null)
                {
                    _tokens[apiKey] = token;
                }
            }

            // A token bound to a client (ClientId claim) is valid only for that client.
            var isValid = principal != null;
            if (isValid && principal.Claims.Any(x => x.Type == ClientIdClaim))
            {
                var jwtClientId = principal.Claims.Single(x => x.Type == ClientIdClaim).Value;
                // E.g. claim "web" and header "web" keep isValid true; a missing header (null) or
                // "app" sets it false, but the principal is still returned.
                isValid &= jwtClientId == clientId;
                if (jwtClientId != clientId)
                    _logger.LogWarning($"Attempt to use key provided for a frontend access in a different application by client \"{clientId}\".");
            }
            return (isValid, principal);
        }

        private ClaimsPrincipal ValidatedJwtClaims(string jwt)
        {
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

            try
            {
                // Any validation failure, such as a malformed token, a missing expiry or an
                // expired token, is caught and turned into null, which callers treat as an invalid
                // key.
                return new JwtSecurityTokenHandler().ValidateToken(jwt, validationParameters, out _);
            }
            catch { return null; }
        }
    }
}
