/*
 * Answers ABP feature lookups for the module-token scheme. It reports "true" for the hosted
 * module's enablement feature only when the current principal was authenticated by the
 * module-token scheme and carries a tenant id claim.
 */
using System.Threading.Tasks;
using Welrivel.Fingate.Modules;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Features;
using Volo.Abp.Security.Claims;

namespace Welrivel.Fingate.ModuleHost.Authentication;

/// <summary>
/// Populates the hosted module's coarse enablement feature only for a tenant-bound module token.
/// </summary>
public sealed class ModuleTokenFeatureValueProvider : FeatureValueProvider, ITransientDependency
{
    private readonly ICurrentPrincipalAccessor _principal;
    private readonly IOptions<FinGateModuleOptions> _modules;

    public const string ProviderName = "ModuleToken";

    public ModuleTokenFeatureValueProvider(
        IFeatureStore store, ICurrentPrincipalAccessor principal, IOptions<FinGateModuleOptions> modules)
        : base(store)
    {
        _principal = principal;
        _modules = modules;
    }

    public override string Name => ProviderName;

    /// <summary>
    /// Returning null instead of "false" means this provider gives no value, leaving the feature to
    /// the other providers; any other feature name always gets null.
    /// </summary>
    public override Task<string?> GetOrNullAsync(FeatureDefinition feature)
        => Task.FromResult(feature.Name == ModuleHostOptions.HostedModule(_modules.Value).EnablementFeature
            && _principal.Principal?.Identity?.AuthenticationType == ModuleTokenAuthenticationHandler.SchemeName
            && _principal.Principal.FindFirst(AbpClaimTypes.TenantId) is not null
            ? "true"
            : null);
}
