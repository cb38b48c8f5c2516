// Stand-in for the ABP framework, which the registry does not serve: feature values asked of providers.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Collections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Features;

public class FeatureDefinition(string name)
{
    public string Name { get; } = name;
}

/// <summary>No feature values are persisted here.</summary>
public interface IFeatureStore
{
    Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey);
}

public class NullFeatureStore : IFeatureStore, ISingletonDependency
{
    public Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey) => Task.FromResult<string?>(null);
}

public abstract class FeatureValueProvider(IFeatureStore store)
{
    protected IFeatureStore FeatureStore { get; } = store;
    public abstract string Name { get; }
    public abstract Task<string?> GetOrNullAsync(FeatureDefinition feature);
}

public class EditionFeatureValueProvider(IFeatureStore store) : FeatureValueProvider(store)
{
    public override string Name => "E";
    public override Task<string?> GetOrNullAsync(FeatureDefinition feature) => FeatureStore.GetOrNullAsync(feature.Name, Name, null);
}

public class TenantFeatureValueProvider(IFeatureStore store, ICurrentTenant tenant) : FeatureValueProvider(store)
{
    public override string Name => "T";
    public override Task<string?> GetOrNullAsync(FeatureDefinition feature) => FeatureStore.GetOrNullAsync(feature.Name, Name, tenant.Id?.ToString());
}

public class AbpFeatureOptions
{
    /// <summary>
    /// ABP also lists a default-value provider, so a feature's declared default applies. Here no
    /// default exists, and any feature name is accepted rather than rejected as undefined.
    /// </summary>
    public ITypeList<FeatureValueProvider> ValueProviders { get; } = new TypeList<FeatureValueProvider>
    {
        typeof(EditionFeatureValueProvider),
        typeof(TenantFeatureValueProvider)
    };
}

public interface IFeatureChecker
{
    Task<string?> GetOrNullAsync(string name);
    Task<bool> IsEnabledAsync(string name);
}

/// <summary>Asks the providers, last added first; the first value wins, and none means "false".</summary>
public class FeatureChecker(IServiceProvider services, IOptions<AbpFeatureOptions> options) : IFeatureChecker, ITransientDependency
{
    public async Task<string?> GetOrNullAsync(string name)
    {
        var feature = new FeatureDefinition(name);
        foreach (var type in options.Value.ValueProviders.Reverse())
        {
            var value = await ((FeatureValueProvider)ActivatorUtilities.GetServiceOrCreateInstance(services, type)).GetOrNullAsync(feature);
            if (value is not null) return value;
        }
        return null;
    }

    public async Task<bool> IsEnabledAsync(string name) =>
        string.Equals(await GetOrNullAsync(name) ?? "false", "true", StringComparison.OrdinalIgnoreCase);
}
