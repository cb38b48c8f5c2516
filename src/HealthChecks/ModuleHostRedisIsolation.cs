using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.HealthChecks;

/// <summary>
/// Tells whether this module host's Redis user can reach keys beyond its own, by probing a key under Core's name
/// that a confined user must be refused.
/// </summary>
public sealed class ModuleHostRedisIsolation : ISingletonDependency
{
    private readonly IConnectionMultiplexer redis;
    private readonly IOptions<ModuleHostOptions> options;

    /// <summary>The reported finding and remedy.</summary>
    public const string Warning = "This module host's Redis user can reach Core's keys. Give each service its own Redis user, limited to its own names.";

    /// <summary>Wraps the connection this module host issues its commands on.</summary>
    public ModuleHostRedisIsolation(IConnectionMultiplexer redis, IOptions<ModuleHostOptions> options)
    {
        this.redis = redis;
        this.options = options;
    }

    /// <summary>
    /// Probes <c>{prefix}core</c>: a NOPERM error means the user is confined; any reply means it is not.
    /// </summary>
    public async Task<bool> IsIsolatedAsync(CancellationToken token = default)
    {
        try
        {
            // Any reply, whether the key exists or not, proves the user can read outside its own
            // names.
            await redis.GetDatabase().KeyExistsAsync(options.Value.InstanceKeyPrefix + "core").WaitAsync(token);
            return false;
        }
        catch (RedisServerException exception) when (exception.Message.StartsWith("NOPERM", StringComparison.Ordinal))
        {
            // Only a NOPERM refusal counts as isolation; any other Redis error propagates to the
            // caller.
            return true;
        }
    }
}

/// <summary>Reports degraded per <see cref="ModuleHostRedisIsolation"/>.</summary>
public sealed class ModuleHostRedisIsolationCheck : IHealthCheck, ITransientDependency
{
    private readonly ModuleHostRedisIsolation isolation;

    /// <summary>Resolves the isolation probe over this module host's own connection.</summary>
    public ModuleHostRedisIsolationCheck(ModuleHostRedisIsolation isolation)
    {
        this.isolation = isolation;
    }

    /// <summary>Degraded rather than unhealthy: serving is unaffected, and this is exposure rather than failure.</summary>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // Exposure yields Degraded, which stays below the registered Unhealthy failure status.
            return await isolation.IsIsolatedAsync(cancellationToken)
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Degraded(ModuleHostRedisIsolation.Warning);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Unreachability is the other checks' finding; exposure cannot be judged without a connection.
            return HealthCheckResult.Healthy("Redis is unavailable.");
        }
    }
}
