using System;
using System.Threading;
using System.Threading.Tasks;
using Welrivel.Fingate.ModuleHost.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Volo.Abp.DependencyInjection;
using Volo.Abp.RabbitMQ;
using Volo.Abp.Uow;

namespace Welrivel.Fingate.ModuleHost.HealthChecks;

/// <summary>Reports unhealthy while this module host's own database cannot be reached, per module.</summary>
public sealed class ModuleHostDatabaseCheck : IHealthCheck, ITransientDependency
{
    private IServiceProvider services;
    private IUnitOfWorkManager work;

    /// <summary>Resolves this module host's own context rather than Core's shared one.</summary>
    public ModuleHostDatabaseCheck(IServiceProvider services, IUnitOfWorkManager work)
    {
        this.services = services;
        this.work = work;
    }

    /// <summary>Probes this module's database in a unit of work of its own.</summary>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // requiresNew keeps the probe out of any ambient unit of work, so its connection and
            // completion do not touch a caller's transaction.
            using var uow = work.Begin(requiresNew: true);
            // CanConnectAsync returning false and throwing are both treated as unreachable below.
            var reachable = await services.GetRequiredService<ModuleHostDbContext>().Database.CanConnectAsync(cancellationToken);
            await uow.CompleteAsync(cancellationToken);
            return reachable
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy("The database is not reachable.");
        }
        catch (Exception exception)
        {
            return HealthCheckResult.Unhealthy("The database is not reachable.", exception);
        }
    }
}

/// <summary>Reports unhealthy while this module host cannot reach its own Redis.</summary>
public sealed class ModuleHostRedisCheck : IHealthCheck, ITransientDependency
{
    private StackExchange.Redis.IConnectionMultiplexer redis;

    /// <summary>Resolves this module host's own connection rather than Core's.</summary>
    public ModuleHostRedisCheck(StackExchange.Redis.IConnectionMultiplexer redis)
    {
        this.redis = redis;
    }

    /// <summary>Probes Redis, bounded by the check's cancellation token.</summary>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // PingAsync takes no token, so WaitAsync bounds only the wait; the ping itself may
            // still complete later.
            await redis.GetDatabase().PingAsync().WaitAsync(cancellationToken);
            return HealthCheckResult.Healthy();
        }
        catch (Exception exception)
        {
            return HealthCheckResult.Unhealthy("Redis is unavailable.", exception);
        }
    }
}

/// <summary>Reports unhealthy while the module host's RabbitMQ connection is closed.</summary>
public sealed class ModuleHostRabbitMqCheck : IHealthCheck, ITransientDependency
{
    private IConnectionPool connections;

    /// <summary>Resolves the broker connection pool this host's event buses publish on.</summary>
    public ModuleHostRabbitMqCheck(IConnectionPool connections)
    {
        this.connections = connections;
    }

    /// <summary>Probes the connection, bounded so a stalled broker cannot hang the endpoint.</summary>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // The five-second bound applies even if the check's token never fires; a timeout
            // surfaces as a TimeoutException and is reported unhealthy.
            var connection = await connections.GetAsync().WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            return connection.IsOpen
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy("The RabbitMQ connection is closed.");
        }
        catch (Exception exception) when (!(exception is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation of the check itself propagate, while timeouts and other
            // cancellations become unhealthy results.
            return HealthCheckResult.Unhealthy("RabbitMQ is unavailable.", exception);
        }
    }
}

/// <summary>Reports unhealthy once the instance has begun shutting down.</summary>
public sealed class ModuleHostShutdownCheck : IHealthCheck, ITransientDependency
{
    private IHostApplicationLifetime lifetime;

    /// <summary>The application's shutdown signal.</summary>
    public ModuleHostShutdownCheck(IHostApplicationLifetime lifetime)
    {
        this.lifetime = lifetime;
    }

    /// <summary>Healthy until the host has been signalled to stop.</summary>
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(lifetime.ApplicationStopping.IsCancellationRequested
            ? HealthCheckResult.Unhealthy("The instance is shutting down.")
            : HealthCheckResult.Healthy());
}
