// Stand-in for the ABP framework, which the registry does not serve: periodic workers, RabbitMQ connections, Redis cache and lock options.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.Modularity;

namespace Volo.Abp.Threading
{
    /// <summary>Runs <see cref="Elapsed"/> every <see cref="Period"/> milliseconds from Start until Stop.</summary>
    public class AbpAsyncTimer : ITransientDependency
    {
        private CancellationTokenSource? stopping;
        private Task running = Task.CompletedTask;

        public int Period { get; set; }
        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

        public void Start()
        {
            stopping = new CancellationTokenSource();
            running = RunAsync(stopping.Token);
        }

        public async Task StopAsync()
        {
            stopping?.Cancel();
            await running;
        }

        private async Task RunAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Period));
            // An exception from Elapsed ends the loop, so the timer stops ticking for good and
            // nothing logs the exception. ABP's timer logs it and keeps running.
            try
            {
                while (await timer.WaitForNextTickAsync(token)) await Elapsed(this);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
    }

    /// <summary>Runs <see cref="DoWorkAsync"/> on each tick of its timer, in a scope of its own; a failure is logged.</summary>
    public abstract class AsyncPeriodicBackgroundWorkerBase : ISingletonDependency
    {
        protected AsyncPeriodicBackgroundWorkerBase(Threading.AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            Timer = timer;
            Timer.Elapsed = async _ =>
            {
                using var scope = serviceScopeFactory.CreateScope();
                try
                {
                    await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
                }
                catch (Exception e)
                {
                    scope.ServiceProvider.GetService<ILogger<AsyncPeriodicBackgroundWorkerBase>>()?.LogError(e, "{Worker} failed.", GetType().Name);
                }
            };
        }

        protected Threading.AbpAsyncTimer Timer { get; }

        public void Start() => Timer.Start();
        public Task StopAsync() => Timer.StopAsync();

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext context);
    }

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        /// <summary>Starts the worker now and stops it when the host stops.</summary>
        public static Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context)
            where TWorker : AsyncPeriodicBackgroundWorkerBase
        {
            var worker = context.ServiceProvider.GetRequiredService<TWorker>();
            worker.Start();
            context.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping
                .Register(() => worker.StopAsync().GetAwaiter().GetResult());
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.RabbitMQ
{
    public interface IConnectionPool
    {
        Task<IConnection> GetAsync();
    }

    /// <summary>One connection, made from RabbitMQ:Connections:Default on first use and again after a failed attempt.</summary>
    public sealed class ConnectionPool(IConfiguration configuration, IOptions<AbpRabbitMqEventBusOptions> bus)
        : IConnectionPool, ISingletonDependency, IAsyncDisposable
    {
        private readonly SemaphoreSlim gate = new(1, 1);
        private IConnection? connection;

        public async Task<IConnection> GetAsync()
        {
            await gate.WaitAsync();
            try
            {
                if (connection is null)
                {
                    var factory = new ConnectionFactory { ClientProvidedName = bus.Value.ClientName };
                    configuration.GetSection("RabbitMQ:Connections:Default").Bind(factory);
                    connection = await factory.CreateConnectionAsync();
                }
                return connection;
            }
            finally
            {
                gate.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }
}

namespace Volo.Abp.EventBus.RabbitMq
{
    public class AbpRabbitMqEventBusOptions
    {
        public string? ClientName { get; set; }
        public string? ExchangeName { get; set; }
    }

    public class AbpEventBusRabbitMqModule : AbpModule;
}

namespace Volo.Abp.EventBus.Distributed
{
    public class EventBoxConfig
    {
        public Type? DbContextType { get; private set; }
        public void UseDbContext<TDbContext>() => DbContextType = typeof(TDbContext);
    }

    /// <summary>Plain: records which DbContext holds the box; no sender or processor runs here.</summary>
    public class EventBoxConfigDictionary : Dictionary<string, EventBoxConfig>
    {
        public void Configure(Action<EventBoxConfig> configure)
        {
            if (!TryGetValue("Default", out var box)) this["Default"] = box = new EventBoxConfig();
            configure(box);
        }
    }

    public class AbpDistributedEventBusOptions
    {
        public EventBoxConfigDictionary Outboxes { get; } = new();
        public EventBoxConfigDictionary Inboxes { get; } = new();
    }
}

namespace Volo.Abp.Caching
{
    public class AbpDistributedCacheOptions
    {
        public string KeyPrefix { get; set; } = "";
    }
}

namespace Volo.Abp.Caching.StackExchangeRedis
{
    public class AbpCachingStackExchangeRedisModule : AbpModule
    {
        /// <summary>
        /// The cache options are left empty here. ABP's module fills them from the
        /// Redis:Configuration setting.
        /// </summary>
        public override void ConfigureServices(ServiceConfigurationContext context) => context.Services.AddStackExchangeRedisCache(_ => { });
    }
}

namespace Volo.Abp.DistributedLocking
{
    public class AbpDistributedLockOptions
    {
        public string KeyPrefix { get; set; } = "";
    }

    public class AbpDistributedLockingModule : AbpModule;
}
