using Welrivel.Fingate.ModuleHost.Files;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Threading.Tasks;
using Welrivel.Fingate.Modules;

namespace Welrivel.Fingate.ModuleHost.HealthChecks;

/// <summary>
/// Registers the module host's readiness probes and maps the liveness and readiness endpoints.
/// </summary>
public static class ModuleHostHealthChecks
{
    /// <summary>
    /// Registers the database, Redis, Redis isolation, RabbitMQ, files and shutdown probes under
    /// <see cref="ReadyTag"/>, and maps <c>/health/live</c>, which probes nothing, and <c>/health/ready</c>, which
    /// runs the ready probes and skips the files probe when no file store is configured.
    /// </summary>
    public static void AddModuleHostHealthChecks(this IServiceCollection services)
    {
        // Every probe reports Unhealthy on failure except where a probe returns its own status, as
        // the isolation check does with Degraded.
        services.AddHealthChecks()
            .AddCheck<ModuleHostDatabaseCheck>("Database", HealthStatus.Unhealthy, new[] { ReadyTag })
            .AddCheck<ModuleHostRedisCheck>("Redis", HealthStatus.Unhealthy, new[] { ReadyTag })
            .AddCheck<ModuleHostRedisIsolationCheck>("RedisIsolation", HealthStatus.Unhealthy, [ReadyTag])
            .AddCheck<ModuleHostRabbitMqCheck>("RabbitMQ", HealthStatus.Unhealthy, new[] { ReadyTag })
            .AddCheck<ModuleHostFilesCheck>(FilesCheck, HealthStatus.Unhealthy, new[] { ReadyTag })
            .AddCheck<ModuleHostShutdownCheck>("Shutdown", HealthStatus.Unhealthy, [ReadyTag]);

        services.Configure<AbpEndpointRouterOptions>(options =>
        {
            options.EndpointConfigureActions.Add(context =>
            {
                // Read once when endpoints are configured, so the files probe is included or
                // skipped for the process's whole lifetime.
                var files = context.ScopeServiceProvider.GetRequiredService<ModuleHostFileStore>().IsConfigured;
                // Liveness runs no probe, so it answers whenever the process serves requests.
                context.Endpoints.MapHealthChecks("/health/live", new HealthCheckOptions
                {
                    Predicate = _ => false,
                    AllowCachingResponses = false
                });
                // A host that stores no files skips the files probe.
                context.Endpoints.MapHealthChecks("/health/ready", new HealthCheckOptions
                {
                    Predicate = check => check.Tags.Contains(ReadyTag)
                        && (files || check.Name != FilesCheck),
                    AllowCachingResponses = false,
                    ResponseWriter = WriteReport
                });
            });
        });
    }

    /// <summary>
    /// Resolves the hosted module per request, so a misdeclared module count fails the readiness
    /// response itself.
    /// </summary>
    private static Task WriteReport(HttpContext http, HealthReport report)
    {
        var options = http.RequestServices.GetRequiredService<IOptions<FinGateModuleOptions>>().Value;
        var module = ModuleHostOptions.HostedModule(options);
        return http.Response.WriteAsJsonAsync(new FinGateModuleHealthReport
        {
            Status = report.Status.ToString(),
            Module = module.Name,
            ContractsVersion = module.ContractsVersion.ToString(),
            Checks = report.Entries.ToDictionary(e => e.Key, e => e.Value.Status.ToString())
        });
    }
    /// <summary>
    /// Shared by registration and the readiness predicate, so the name must match in both places.
    /// </summary>
    private const string FilesCheck = "Files";
    /// <summary>Tag of the probes <c>/health/ready</c> runs.</summary>
    public const string ReadyTag = "ready";
}
