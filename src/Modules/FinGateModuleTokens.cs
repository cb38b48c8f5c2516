/*
 * Derives the audience Core puts on a module's tokens, such as fingate-module:Example for a module
 * named Example. It also carries a session token's values so they can be checked and copied onto
 * an identity as claims.
 */
using System;
using System.Globalization;
using System.Security.Claims;

namespace Welrivel.Fingate.Modules.Tokens;

public static class FinGateModuleTokens
{
    /// <summary>The audience of the tokens Core mints for a module.</summary>
    public static string Audience(FinGateModuleDescriptor module) => $"fingate-module:{module.Name}";
}

/// <summary>A session of a module's session API, as a session token carries it.</summary>
public sealed class FinGateModuleSession(string module, string subject, Guid tenantId, long version, string scope, string jti, long expiresAt)
{
    public string Module { get; } = module;

    /// <summary>
    /// Module and expiresAt take no part in this check.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(subject) && !string.IsNullOrWhiteSpace(scope)
        && !string.IsNullOrWhiteSpace(jti) && version > 0 && tenantId != Guid.Empty;

    public void AddClaims(ClaimsIdentity identity)
    {
        identity.AddClaim(new Claim("fingate.session_subject", subject));
        // Numbers are written with the invariant culture, so a version of 3 always gives the claim
        // value 3.
        identity.AddClaim(new Claim("fingate.session_version", version.ToString(CultureInfo.InvariantCulture)));
        identity.AddClaim(new Claim("fingate.session_scope", scope));
        identity.AddClaim(new Claim("fingate.session_jti", jti));
        identity.AddClaim(new Claim("fingate.session_expires_at", expiresAt.ToString(CultureInfo.InvariantCulture)));
    }
}
