/*
 * Acts as an ABP permission value provider that grants a permission when the current principal,
 * authenticated by the module-token scheme, holds a permission claim whose value equals the
 * permission name. Otherwise it answers Undefined rather than Prohibited, so it never denies
 * something another provider grants.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Authentication;

/// <summary>
/// Makes exact permissions from a Core-issued module token the request-local ABP permission grants.
/// Effective authority is always the token's permission list; no persisted grant is consulted here.
/// </summary>
public sealed class ModuleTokenPermissionValueProvider(IPermissionStore store)
    : PermissionValueProvider(store), ITransientDependency
{
    public const string ProviderName = "ModuleToken";

    public override string Name => ProviderName;

    /// <summary>
    /// HasClaim compares the claim value exactly, so holding "Payments.Read" does not grant
    /// "Payments.ReadAll".
    /// </summary>
    private static bool Holds(ClaimsPrincipal? principal, string permission)
        => principal?.Identity?.AuthenticationType == ModuleTokenAuthenticationHandler.SchemeName
            && principal.HasClaim(ModuleTokenClaimTypes.Permission, permission);

    public override Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context)
        => Task.FromResult(Holds(context.Principal, context.Permission.Name)
            ? PermissionGrantResult.Granted
            : PermissionGrantResult.Undefined);

    /// <summary>
    /// Builds one entry per requested permission, keyed by name; a name requested twice simply
    /// writes the same result again.
    /// </summary>
    public override Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context)
    {
        var result = new MultiplePermissionGrantResult();
        foreach (var permission in context.Permissions)
            result.Result[permission.Name] = Holds(context.Principal, permission.Name)
                ? PermissionGrantResult.Granted
                : PermissionGrantResult.Undefined;
        return Task.FromResult(result);
    }
}
