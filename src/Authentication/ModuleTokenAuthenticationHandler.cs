/*
 * Authenticates requests that carry a bearer module token issued by the core service. The handler
 * parses the token unverified only to read its key id, resolves the signing key through
 * CoreJwksCache, and then validates the issuer, the hosted module's audience, the ES256 signature
 * and the lifetime. Map then turns the validated payload into a claims principal. It rejects the
 * whole token if any required claim is missing or malformed, or if any permission falls outside
 * the hosted module's name prefix. A request with no bearer header gets NoResult, so other schemes
 * can still run; every other rejection is a Fail.
 */
using System;
using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Welrivel.Fingate.Modules;
using Welrivel.Fingate.Modules.Tokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.Security.Claims;

namespace Welrivel.Fingate.ModuleHost.Authentication;

/// <summary>
/// Validates Core-issued module tokens with the cached public JWK for the token's key id.
/// This handler validates alg="ES256" only.
/// </summary>
public sealed class ModuleTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// One handler instance is shared by all requests; turning off inbound claim mapping keeps JWT
    /// claim names as they are written in the payload.
    /// </summary>
    private static readonly JsonWebTokenHandler Tokens = new() { MapInboundClaims = false };
    private readonly CoreJwksCache _jwks;
    private readonly IOptions<FinGateModuleOptions> _modules;
    public const string SchemeName = "FinGateModuleToken";
    public ModuleTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> schemes,
        ILoggerFactory logger,
        UrlEncoder encoder,
        CoreJwksCache jwks,
        IOptions<FinGateModuleOptions> modules)
        : base(schemes, logger, encoder)
    {
        _jwks = jwks;
        _modules = modules;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // The prefix match is ordinal and case-sensitive, so a header such as "bearer abc"
        // produces NoResult rather than a failure.
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return AuthenticateResult.NoResult();
        // Slices off the seven-character prefix and trims the rest, so "Bearer  abc " yields
        // "abc".
        var raw = header["Bearer ".Length..].Trim();
        if (!Tokens.CanReadToken(raw)) return AuthenticateResult.Fail("Malformed module token.");
        // CanReadToken checks the shape alone; segments that do not decode throw here.
        JsonWebToken unvalidated;
        try { unvalidated = Tokens.ReadJsonWebToken(raw); }
        catch (ArgumentException) { return AuthenticateResult.Fail("Malformed module token."); }
        SecurityKey? key = null;
        // A token with a missing or empty kid leaves key null and fails below, without calling the
        // cache.
        if (!string.IsNullOrEmpty(unvalidated.Kid))
        {
            key = await _jwks.FindAsync(unvalidated.Kid, Context.RequestAborted);
        }

        if (key is null) return AuthenticateResult.Fail("Unknown module-token signing key.");
        // The expected audience comes from the hosted module, so a valid token issued for a
        // different module fails audience validation.
        var module = ModuleHostOptions.HostedModule(_modules.Value);
        // Only ES256 is accepted. With a 30-second skew, a token that expired 20 seconds ago still
        // passes the lifetime check.
        var result = await Tokens.ValidateTokenAsync(raw, new TokenValidationParameters
        {
            ValidIssuer = "fingate-core",
            ValidAudience = FinGateModuleTokens.Audience(module),
            IssuerSigningKey = key,
            ValidAlgorithms = ["ES256"],
            RequireSignedTokens = true,
            RequireExpirationTime = true,
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ClockSkew = TimeSpan.FromSeconds(30),
        });
        if (!result.IsValid) return AuthenticateResult.Fail("Invalid module token.");
        // The cast holds because JsonWebTokenHandler produces a JsonWebToken after successful
        // validation.
        var principal = Map((JsonWebToken)result.SecurityToken, module);
        return principal is null
            ? AuthenticateResult.Fail("Invalid module-token claims.")
            : AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    /// <summary>
    /// Returns null for any rejection. Claims already added are discarded along with the unreturned
    /// identity, so no partial principal ever escapes.
    /// </summary>
    public static ClaimsPrincipal? Map(JsonWebToken token, FinGateModuleDescriptor module)
    {
        // tid must be a hyphenated "D"-format GUID that is not all zeros. perms may be an empty
        // array but not absent or null, and sub must not be blank.
        if (!token.TryGetPayloadValue<string>("sub_type", out var subjectType)
            || !token.TryGetPayloadValue<string>("tid", out var tenant)
            || !Guid.TryParseExact(tenant, "D", out var tenantId) || tenantId == Guid.Empty
            || !token.TryGetPayloadValue<string[]>("perms", out var permissions) || permissions is null
            || string.IsNullOrWhiteSpace(token.Subject)) return null;
        var identity = new ClaimsIdentity(SchemeName, AbpClaimTypes.UserName, AbpClaimTypes.Role);
        // Each case carries a guard; when a subject type matches but its guard fails, control
        // reaches default and the token is rejected. For example, "admin" with a non-GUID subject
        // is rejected.
        switch (subjectType)
        {
            case "admin" when Guid.TryParseExact(token.Subject, "D", out _):
                identity.AddClaim(new Claim(AbpClaimTypes.UserId, token.Subject));
                // Step-up claims are added only when both acr and max age are present;
                // step_up_until is optional and is read only inside this block.
                if (token.TryGetPayloadValue<string>("step_up_acr", out var acr) && !string.IsNullOrEmpty(acr)
                    && token.TryGetPayloadValue<long>("step_up_max_age", out var maxAge))
                {
                    identity.AddClaim(new Claim(ModuleTokenClaimTypes.StepUpLevel, acr));
                    identity.AddClaim(new Claim(ModuleTokenClaimTypes.StepUpMaxAge, maxAge.ToString(CultureInfo.InvariantCulture)));
                    if (token.TryGetPayloadValue<long>("step_up_until", out var until))
                        identity.AddClaim(new Claim(ModuleTokenClaimTypes.StepUpUntil, until.ToString(CultureInfo.InvariantCulture)));
                }
                break;
            case "integration" when Guid.TryParseExact(token.Subject, "D", out _):
                identity.AddClaim(new Claim(AbpClaimTypes.ClientId, token.Subject));
                // The end-user pair is added only when both values are non-empty; otherwise
                // neither claim is added.
                if (token.TryGetPayloadValue<string>("end_user_source", out var endUserSource) && !string.IsNullOrEmpty(endUserSource)
                    && token.TryGetPayloadValue<string>("end_user_id", out var endUserId) && !string.IsNullOrEmpty(endUserId))
                {
                    identity.AddClaim(new Claim("fingate.end_user_source", endUserSource));
                    identity.AddClaim(new Claim("fingate.end_user_id", endUserId));
                }
                break;
            // A system token must carry an empty perms list; a non-empty list falls through to
            // default and is rejected.
            case "system" when permissions.Length == 0:
                identity.AddClaim(new Claim(ModuleTokenClaimTypes.System, "true"));
                break;
            // Session tokens require an empty perms list and a hosted module whose HasSessionApi
            // is true.
            case "session" when permissions.Length == 0 && module.HasSessionApi:
                if (!token.TryGetPayloadValue<long>("session_version", out var sessionVersion)
                    || !token.TryGetPayloadValue<string>("session_scope", out var sessionScope)
                    || !token.TryGetPayloadValue<string>("session_jti", out var sessionJti)
                    || !token.TryGetPayloadValue<long>("session_exp", out var expiresAt)
                    || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
                var session = new FinGateModuleSession(module.Name, token.Subject, tenantId, sessionVersion, sessionScope, sessionJti, expiresAt);
                // A session whose IsValid is false rejects the whole token.
                if (!session.IsValid) return null;
                session.AddClaims(identity);
                break;
            default:
                return null;
        }
        // These claims are added only after a case has been accepted, so every returned principal
        // carries a subject type and a tenant.
        identity.AddClaim(new Claim(ModuleTokenClaimTypes.SubjectType, subjectType));
        identity.AddClaim(new Claim(AbpClaimTypes.TenantId, tenantId.ToString("D")));
        // The admission claim is optional; a missing or non-GUID value is skipped rather than
        // rejecting the token.
        if (token.TryGetPayloadValue<string>("admission", out var admission) && Guid.TryParseExact(admission, "D", out _))
            identity.AddClaim(new Claim("fingate.admission", admission));
        foreach (var permission in permissions)
        {
            // One foreign permission rejects the whole token. For module "Payments",
            // "Payments.Read" passes, while "Ledger.Read" and "PaymentsX.Read" fail.
            if (!permission.StartsWith(module.Name + ".", StringComparison.Ordinal)) return null;
            identity.AddClaim(new Claim(ModuleTokenClaimTypes.Permission, permission));
        }
        return new ClaimsPrincipal(identity);
    }
}
