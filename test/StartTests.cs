/*
 * These tests start a host from scratch with their own Core, since the class uses no shared
 * fixture. The first test follows one lifecycle. Startup leaves no pending migrations and
 * registers the host in Redis, and readiness names the module, the contracts version and six
 * checks. A graceful stop then turns the shutdown check Unhealthy and removes only this host's
 * member. The theory shows that each bad setting makes startup throw with a message naming what to
 * configure.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StackExchange.Redis;
using Welrivel.Fingate.ModuleHost.Data;
using Welrivel.Fingate.ModuleHost.HealthChecks;

namespace Welrivel.Fingate.ModuleHost.Tests;

public class StartTests
{
    private const string Instances = "FinGate:instances:module-example";

    [Fact]
    public async Task Start_migrates_registers_answers_probes_and_a_graceful_stop_unregisters()
    {
        await using var core = new Core();
        await core.StartAsync();
        var redis = (await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379")).GetDatabase();
        // A member from some other instance, scored a minute ahead, which the stop must leave in
        // place.
        await redis.SortedSetAddAsync(Instances, "other-instance", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
        // A snapshot taken before start, so the new host's member is the only name added
        // afterwards.
        var before = (await redis.SortedSetRangeByRankAsync(Instances)).Select(m => (string)m!).ToHashSet();
        var host = new Host(core);
        // CreateClient starts the host, including its migrations and registration.
        var client = host.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health/live")).StatusCode);
        var ready = await host.ReadyAsync();
        Assert.Equal("Example", ready.GetProperty("module").GetString());
        Assert.Equal("1.0", ready.GetProperty("contractsVersion").GetString());
        // The check names are sorted before comparison, so their order in the body does not
        // matter.
        Assert.Equal(["Database", "Files", "RabbitMQ", "Redis", "RedisIsolation", "Shutdown"],
            ready.GetProperty("checks").EnumerateObject().Select(c => c.Name).Order());

        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ModuleHostDbContext>();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // Exactly three tables whose names start with Abp exist in the fingate_host schema.
            Assert.Equal(3, await db.Database.SqlQueryRaw<int>(
                "SELECT count(*)::int AS \"Value\" FROM information_schema.tables WHERE table_schema = 'fingate_host' AND table_name LIKE 'Abp%'").SingleAsync());
            // Migrating again changes nothing: there is still one applied migration.
            await scope.ServiceProvider.GetRequiredService<ModuleHostDbMigrationService>().MigrateAsync();
            Assert.Single(await db.Database.GetAppliedMigrationsAsync());
        }

        // Single fails if the host added no member or more than one.
        var registered = (await redis.SortedSetRangeByRankAsync(Instances)).Select(m => (string)m!).Except(before).Single();
        // The set has an expiry, and it is at most 60 seconds.
        Assert.True(await redis.KeyTimeToLiveAsync(Instances) <= TimeSpan.FromSeconds(60));

        var check = host.Services.GetRequiredService<ModuleHostShutdownCheck>();
        // Once StopApplication is called, the shutdown check reports Unhealthy, before the host is
        // disposed.
        host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        var shutdown = await check.CheckHealthAsync(new());
        Assert.Equal(Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Unhealthy, shutdown.Status);
        // Disposing completes the stop, after which the host's member is gone and the other
        // instance remains.
        await host.DisposeAsync();
        Assert.Null(await redis.SortedSetScoreAsync(Instances, registered));
        Assert.NotNull(await redis.SortedSetScoreAsync(Instances, "other-instance"));
        await redis.SortedSetRemoveAsync(Instances, "other-instance");
    }

    [Theory]
    [InlineData("ModuleHost:CoreUrl", "", "Configure ModuleHost:CoreUrl as Core's absolute internal address.")]
    [InlineData("ModuleHost:RequireHttps", "true", "Configure ModuleHost:CoreUrl as Core's absolute internal address over HTTPS.")]
    [InlineData("ModuleHost:Files:AccessKey", "", "Configure ModuleHost:Files:Url as an absolute S3-compatible address, with ModuleHost:Files:AccessKey and SecretKey.")]
    public async Task Bad_settings_stop_the_start(string key, string value, string message)
    {
        await using var core = new Core();
        await using var host = new Host(core, (key, value));
        // Record.Exception catches the startup failure; ToString includes inner exceptions, where
        // the message may sit. A start that does not throw gives null, which fails Contains.
        var error = Record.Exception(() => host.CreateClient());
        Assert.Contains(message, error?.ToString());
    }
}
