/*
 * Checks API keys by exchanging them for JWTs, with valid tokens cached process-wide per key. It
 * also answers whether an owner id owns a project, or a driver within it. VerifyApiKey first
 * revalidates any cached token and evicts it if validation fails. It then asks the auth service
 * client for a fresh token and caches that only when it validates. Ownership checks are existence
 * queries against project and driver info.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using evvito.Database;
using evvito.Services.SecurityService.Contracts;

namespace evvito.Services.SecurityService
{
    public class SecurityService : ISecurityService
    {
        private readonly EvviToContext _context;
        private readonly IAuthServiceClient _authServiceClient;
        private readonly ILogger _logger;

        // static for cache efficiency
        static ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Claim type that, when present in a token, binds it to the one client allowed to use it.
        /// </summary>
        readonly string ClientIdClaim = "ClientId";

        public SecurityService(EvviToContext context, IAuthServiceClient authServiceClient, ILogger<SecurityService> logger)
        {
            _context = context;
            _authServiceClient = authServiceClient;
            _logger = logger;
        }

        public (bool, ClaimsPrincipal) VerifyApiKey(string apiKey, string clientId)
        {
            ClaimsPrincipal principal = null; // This tells the caller whether the request is valid.
            // Check if we have cached a valid token for the api key provided.
            if (_tokens.TryGetValue(apiKey, out var token))
            {
                principal = ValidatedJwtClaims(token);
                if (principal == null) // Expired, invalidated token, or other exception
                    _tokens.TryRemove(apiKey, out var tempValue);
            }

            if (principal == null)
            {
                token = _authServiceClient.VerifyKey(apiKey);
                principal = ValidatedJwtClaims(token);
                if (principal != null)
                {
                    // A token is cached only after it validates, so a later call with the same key
                    // skips the auth service until the token stops validating.
                    _tokens[apiKey] = token; // add jwt to cache
                }
            }

            // In case the token provided is a valid token, check whether it was provided by the same application/client (cloud/mobile/desktop)
            var isValid = principal != null;
            // Tokens without a ClientId claim pass for any client; Single throws if a token
            // carries more than one such claim.
            if (isValid && principal.Claims.Any(x => x.Type == ClientIdClaim))
            {
                var jwtClientId = principal.Claims.Single(x => x.Type == ClientIdClaim).Value;
                isValid &= jwtClientId == clientId;
                if (jwtClientId != clientId)
                    _logger.LogWarning($"Attempt to use key provided for a frontend access in a different application by client \"{clientId}\".");
            }
            // On a client mismatch the principal is still returned, so callers must act on the
            // bool rather than on a non-null principal.
            return (isValid, principal);
        }

        public bool VerifyProjectAndDriverOwner(long projectId, long driverId, string ownerId)
        {
            // The driver is checked only after ownership succeeds, and only as a row with that id
            // under that same project.
            if (VerifyProjectOwner(projectId, ownerId))
                return _context.ProjectDriverInfo.Any(x => x.ProjectId == projectId && x.Id == driverId);

            return false;
        }

        public bool VerifyProjectOwner(long projectId, string ownerId)
        {
            return _context.ProjectInfo.Any(x => x.Id == projectId && x.Owner == ownerId);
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

            // Any validation exception, including an expired token or a missing expiry, yields
            // null, which VerifyApiKey treats as invalid.
            try
            {
                var principal = new JwtSecurityTokenHandler().ValidateToken(jwt, validationParameters, out var rawValidatedToken);
                return principal;
            }
            catch { return null; }
        }
    }
}
