using System;
using System.Threading.Tasks;
using Welrivel.Fingate.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost;

/// <summary>
/// Publishes this module's instances into the address Core's module discovery reads. Core discovers only what the
/// module publishes, so a module with no instance registered is unavailable to Core.
/// </summary>
public sealed class ModuleHostInstanceRegistration : ISingletonDependency
{
    private readonly IConnectionMultiplexer redis;
    private readonly IOptions<ModuleHostOptions> options;
    private readonly IOptions<FinGateModuleOptions> modules;
    private readonly string instanceId;

    /// <summary>The module instances Core discovers at this module's prefix.</summary>
    private RedisKey Key => options.Value.InstanceKeyPrefix + FinGateInstances.ServiceOf(ModuleHostOptions.HostedModule(modules.Value));

    /// <summary>Records the dependencies and draws this process's instance identity.</summary>
    public ModuleHostInstanceRegistration(IConnectionMultiplexer redis, IOptions<ModuleHostOptions> options, IOptions<FinGateModuleOptions> modules)
    {
        this.redis = redis;
        this.options = options;
        this.modules = modules;
        // A fresh identity per process: a restarted host registers as a new member, and its old
        // entry lingers until it ages past the expiry.
        instanceId = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Scores this instance with the current time, drops instances older than the expiry, and keeps the set
    /// itself alive for twice the expiry.
    /// </summary>
    public async Task HeartbeatAsync()
    {
        var database = redis.GetDatabase();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Re-adding the same member only updates its score, so repeated heartbeats never duplicate
        // this instance.
        await database.SortedSetAddAsync(Key, instanceId, now);
        // Scores are Unix seconds, so an instance whose last heartbeat is older than the expiry is
        // pruned by whichever instance beats next.
        await database.SortedSetRemoveRangeByScoreAsync(Key, double.NegativeInfinity, now - FinGateInstances.Expiry.TotalSeconds);
        // The key outlives any single member by twice the expiry, so the whole set vanishes only
        // when every instance has stopped beating.
        await database.KeyExpireAsync(Key, FinGateInstances.Expiry * 2);
    }

    /// <summary>Removes this instance's registration from the set Core reads.</summary>
    public async Task UnregisterAsync()
    {
        // Removing a member that is not present is harmless; the count returned is deliberately
        // ignored.
        _ = await redis.GetDatabase().SortedSetRemoveAsync(Key, instanceId);
    }
}

/// <summary>
/// Runs <see cref="ModuleHostInstanceRegistration.HeartbeatAsync"/> on the heartbeat interval, resolving the
/// registration from the work's scope.
/// </summary>
public sealed class ModuleHostHeartbeatWorker : AsyncPeriodicBackgroundWorkerBase
{
    /// <summary>Sets the timer to the heartbeat interval.</summary>
    public ModuleHostHeartbeatWorker(Volo.Abp.Threading.AbpAsyncTimer timer, IServiceScopeFactory scopes)
        : base(timer, scopes)
    {
        // The timer period is an int of milliseconds, so the interval must stay under about 24.8
        // days.
        Timer.Period = (int)FinGateInstances.HeartbeatInterval.TotalMilliseconds;
    }

    /// <summary>Publishes this instance.</summary>
    protected override Task DoWorkAsync(PeriodicBackgroundWorkerContext context)
        => context.ServiceProvider.GetRequiredService<ModuleHostInstanceRegistration>().HeartbeatAsync();
}
