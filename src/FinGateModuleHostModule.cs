/*
 * Hosts a single FinGate module on ABP, with authentication, tenant, permission and feature data
 * all taken from a module token. The Redis cache, distributed locks, data-protection keys and
 * RabbitMQ client names are all derived from the hosted module's name. Before initialization it
 * reads required option values so that any checks they contain run at startup. After
 * initialization it checks endpoint deprecations and Redis isolation, sends a first heartbeat and
 * starts background workers, and on shutdown it unregisters the instance. The request pipeline
 * authenticates first, then applies tenant and exposure middleware, then the unit of work and
 * authorization.
 */
using System;
using System.Threading.Tasks;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.ModuleHost.Authorization;
using Welrivel.Fingate.ModuleHost.Data;
using Welrivel.Fingate.ModuleHost.Files;
using Welrivel.Fingate.ModuleHost.HealthChecks;
using Welrivel.Fingate.Modules;
using Medallion.Threading;
using Medallion.Threading.Redis;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.StackExchangeRedis;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Autofac;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Serilog;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.BlobStoring;
using Volo.Abp.BlobStoring.Minio;
using Volo.Abp.Caching;
using Volo.Abp.Caching.StackExchangeRedis;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Volo.Abp.Features;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Welrivel.Fingate.ModuleHost;

/// <summary>
/// ABP initializes the listed modules before this one, so settings made here can override theirs.
/// </summary>
[DependsOn(
    typeof(FinGateModulesAbstractionsModule),
    typeof(FinGateModuleHostDataModule),
    typeof(AbpAutofacModule),
    typeof(AbpAspNetCoreMvcModule),
    typeof(AbpAspNetCoreSerilogModule),
    typeof(AbpBlobStoringMinioModule),
    typeof(AbpCachingStackExchangeRedisModule),
    typeof(AbpDistributedLockingModule),
    typeof(AbpEventBusRabbitMqModule))]
public class FinGateModuleHostModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // OnRegistered must be hooked before ConfigureServices adds services, because the callback
        // sees each registration as it is made.
        context.Services.OnRegistered(ModuleStepUpInterceptorRegistrar.RegisterIfNeeded);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.Configure<ModuleHostOptions>(configuration.GetSection(ModuleHostOptions.Section));
        // The shutdown timeout is copied from ModuleHostOptions when HostOptions is first
        // resolved, so it follows the bound configuration section.
        context.Services.AddOptions<HostOptions>()
            .Configure<IOptions<ModuleHostOptions>>((host, options) => host.ShutdownTimeout = options.Value.ShutdownTimeout);
        // A named client with a 10-second timeout, which bounds each JWKS fetch.
        context.Services.AddHttpClient(CoreJwksCache.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(10));
        // Passing the scheme name makes the module-token handler the default authentication
        // scheme.
        context.Services.AddAuthentication(ModuleTokenAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, ModuleTokenAuthenticationHandler>(ModuleTokenAuthenticationHandler.SchemeName, _ => { });
        // The policy passes only when the module-token scheme yields a System claim whose value is
        // exactly "true".
        context.Services.AddAuthorization(options => options.AddPolicy("FinGate.System", policy => policy
            .AddAuthenticationSchemes(ModuleTokenAuthenticationHandler.SchemeName)
            .RequireClaim(ModuleTokenClaimTypes.System, "true")));
        Configure<AbpTenantResolveOptions>(options =>
        {
            // With no resolvers and no fallback tenant left, none of ABP's built-in tenant
            // resolution applies.
            options.TenantResolvers.Clear();
            options.FallbackTenant = null;
        });
        Configure<AbpPermissionOptions>(options =>
        {
            // Clearing the list first makes the module token the only source of permission grants.
            options.ValueProviders.Clear();
            options.ValueProviders.Add<ModuleTokenPermissionValueProvider>();
        });
        Configure<AbpFeatureOptions>(options =>
        {
            // Only the edition and tenant providers are removed, so the remaining providers stay
            // in place and the token provider is added at the end.
            options.ValueProviders.Remove<EditionFeatureValueProvider>();
            options.ValueProviders.Remove<TenantFeatureValueProvider>();
            options.ValueProviders.Add<ModuleTokenFeatureValueProvider>();
        });
        // The multiplexer connects when it is first resolved, not at registration. An empty or
        // whitespace setting throws there, for example when the lock provider or the
        // key-management options first need Redis.
        context.Services.AddSingleton<IConnectionMultiplexer>(_ =>
        {
            var redisConfiguration = configuration["Redis:Configuration"];
            if (string.IsNullOrWhiteSpace(redisConfiguration))
            {
                throw new InvalidOperationException("Redis:Configuration is required.");
            }

            return ConnectionMultiplexer.Connect(redisConfiguration);
        });
        // Locks use the default database of the same shared connection.
        context.Services.AddSingleton<IDistributedLockProvider>(services =>
            new RedisDistributedSynchronizationProvider(services.GetRequiredService<IConnectionMultiplexer>().GetDatabase()));
        // With a hosted module named Billing, cache keys get the prefix "Billing:".
        context.Services.AddOptions<AbpDistributedCacheOptions>()
            .Configure<IOptions<FinGateModuleOptions>>((cache, modules) => cache.KeyPrefix = $"{Hosted(modules)}:");
        context.Services.AddOptions<RedisCacheOptions>()
            .Configure<IOptions<FinGateModuleOptions>>((redis, modules) =>
            {
                redis.Configuration = configuration["Redis:Configuration"];
                // The same Billing example gives the Redis cache the instance prefix "Billing:",
                // taken from the same configuration string as the multiplexer.
                redis.InstanceName = $"{Hosted(modules)}:";
            });
        context.Services.AddOptions<AbpDistributedLockOptions>()
            .Configure<IOptions<FinGateModuleOptions>>((locks, modules) => locks.KeyPrefix = $"{Hosted(modules)}:locks:");
        context.Services.AddDataProtection();
        context.Services.AddOptions<DataProtectionOptions>()
            .Configure<IOptions<FinGateModuleOptions>>((protection, modules) =>
                protection.ApplicationDiscriminator = $"Welrivel.Fingate.{Hosted(modules)}");
        // Key rings are kept in Redis under "Billing:DataProtection" for the Billing example, so
        // every instance of one module reads the same keys. The database is fetched through a
        // delegate on each use.
        context.Services.AddOptions<KeyManagementOptions>()
            .Configure<IConnectionMultiplexer, IOptions<FinGateModuleOptions>>((keys, redis, modules) => keys.XmlRepository =
                new RedisXmlRepository(() => redis.GetDatabase(), $"{Hosted(modules)}:DataProtection"));
        context.Services.AddOptions<AbpRabbitMqEventBusOptions>()
            .Configure<IOptions<FinGateModuleOptions>>((bus, modules) =>
            {
                // Values already set by configuration are kept, and only blank ones are filled in.
                if (string.IsNullOrWhiteSpace(bus.ClientName))
                {
                    bus.ClientName = Hosted(modules);
                }

                if (string.IsNullOrWhiteSpace(bus.ExchangeName))
                {
                    bus.ExchangeName = "FinGate";
                }
            });
        Configure<AbpDistributedEventBusOptions>(options =>
        {
            // Outbox and inbox records go through ModuleHostDbContext.
            options.Outboxes.Configure(outbox => outbox.UseDbContext<ModuleHostDbContext>());
            options.Inboxes.Configure(inbox => inbox.UseDbContext<ModuleHostDbContext>());
        });
        // Replace swaps out any existing calculator registration instead of adding a second one.
        context.Services.Replace(ServiceDescriptor.Transient<IMinioBlobNameCalculator, ModuleHostBlobNameCalculator>());
        context.Services.AddOptions<AbpBlobStoringOptions>()
            .Configure<ModuleHostFileStore>((blobs, store) =>
            {
                // When the file store is not configured, blob options are left as they are and no
                // default container is set up.
                if (!store.IsConfigured)
                {
                    return;
                }

                blobs.Containers.ConfigureDefault(container =>
                {
                    container.UseMinio(minio =>
                    {
                        minio.BucketName = store.Bucket;
                        minio.CreateBucketIfNotExists = store.CreatesBucket;
                    });
                    // The provider type is set after UseMinio, so the default container runs
                    // through ModuleHostBlobProvider while keeping the MinIO bucket settings.
                    container.ProviderType = typeof(ModuleHostBlobProvider);
                });
            });
        context.Services.AddModuleHostHealthChecks();
        // An exception carrying this code is returned as 400 instead of the default status.
        Configure<AbpExceptionHttpStatusCodeOptions>(options => options
            .Map("FinGate:EndUserRequired", System.Net.HttpStatusCode.BadRequest));
    }

    /// <summary>
    /// All name-derived prefixes above use the Name of the module that HostedModule returns.
    /// </summary>
    private static string Hosted(IOptions<FinGateModuleOptions> modules) =>
        ModuleHostOptions.HostedModule(modules.Value).Name;

    public override Task OnPreApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // These values are read only to make any checks in HostedModule and the CoreUri getter run
        // at startup instead of on first use.
        _ = ModuleHostOptions.HostedModule(context.ServiceProvider.GetRequiredService<IOptions<FinGateModuleOptions>>().Value);
        var options = context.ServiceProvider.GetRequiredService<IOptions<ModuleHostOptions>>().Value;
        _ = options.CoreUri;
        // FilesUri is checked only when files are configured, so hosts without a file store need
        // not set it.
        if (options.Files.IsConfigured)
        {
            _ = options.FilesUri;
        }

        return Task.CompletedTask;
    }

    public override async Task OnPostApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // Runs after endpoints exist, so the deprecation check sees the full route table.
        ModuleExposureMiddleware.CheckDeprecations(context.ServiceProvider.GetRequiredService<EndpointDataSource>());
        // Awaited before the heartbeat, but it can only log warnings, so it never stops startup.
        await WarnUnlessRedisIsolatedAsync(context.ServiceProvider);
        // The first heartbeat is awaited before the workers start, so the instance is registered
        // as soon as startup completes.
        await context.ServiceProvider.GetRequiredService<ModuleHostInstanceRegistration>().HeartbeatAsync();
        await context.AddBackgroundWorkerAsync<ModuleHostHeartbeatWorker>();
        await context.AddBackgroundWorkerAsync<CoreJwksRefreshWorker>();
    }

    private static async Task WarnUnlessRedisIsolatedAsync(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILogger<FinGateModuleHostModule>>();
        try
        {
            if (!await services.GetRequiredService<ModuleHostRedisIsolation>().IsIsolatedAsync())
            {
                logger.LogWarning(ModuleHostRedisIsolation.Warning);
            }
        }
        catch (Exception e)
        {
            // Any failure of the check is logged and swallowed.
            logger.LogWarning(e,
                "Could not check whether this module host's Redis user is limited to its own names.");
        }
    }

    public override Task OnApplicationShutdownAsync(ApplicationShutdownContext context)
    {
        // Unregistration is the counterpart of the heartbeat registration made at startup.
        return context.ServiceProvider.GetRequiredService<ModuleHostInstanceRegistration>().UnregisterAsync();
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        // The outermost handler turns any unhandled exception into a fixed 500 JSON body that
        // reveals no exception details.
        app.UseExceptionHandler(errors => errors.Run(async http =>
        {
            http.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await http.Response.WriteAsJsonAsync(new { error = new { code = "FinGate:InternalError", message = "An internal error occurred." } });
        }));
        app.UseCorrelationId();
        app.UseRouting();
        // Authentication runs before the tenant and exposure middleware, so they can read the
        // token's claims. The unit of work opens only after these, and authorization follows
        // routing so endpoint metadata is available.
        app.UseAuthentication();
        app.UseMiddleware<ModuleTokenTenantMiddleware>();
        app.UseMiddleware<ModuleExposureMiddleware>();
        app.UseUnitOfWork();
        app.UseAuthorization();
        app.UseAbpSerilogEnrichers();
        app.UseConfiguredEndpoints();
    }
}
