using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Welrivel.Fingate.Modules;

namespace Welrivel.Fingate.ModuleHost.Tests;

public class InstanceTests(Fixture fixture) : IClassFixture<Fixture>
{
    /// <summary>
    /// The sorted set holding one member per running instance of the example host.
    /// </summary>
    private const string Instances = "FinGate:instances:module-example";
    /// <summary>
    /// The start of the warning the host logs when its Redis user is not confined.
    /// </summary>
    private const string Warning = "This module host's Redis user can reach Core's keys.";

    [Fact]
    public async Task Heartbeats_rescore_this_instance_every_interval_prune_expired_ones_and_keep_the_set_for_twice_the_expiry()
    {
        var redis = (await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379")).GetDatabase();
        var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Waiting one heartbeat interval plus a second ensures a heartbeat after start, so some
        // member scores above start.
        await Task.Delay(FinGateInstances.HeartbeatInterval + TimeSpan.FromSeconds(1));
        Assert.NotEmpty(await redis.SortedSetRangeByScoreAsync(Instances, start + 1));

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Members 31 and 29 seconds old: after one heartbeat the first is gone and the second
        // kept, so the cutoff lies between those ages.
        await redis.SortedSetAddAsync(Instances, [new("expired", now - 31), new("alive", now - 29)]);
        await fixture.Host.Services.GetRequiredService<ModuleHostInstanceRegistration>().HeartbeatAsync();
        Assert.Null(await redis.SortedSetScoreAsync(Instances, "expired"));
        Assert.NotNull(await redis.SortedSetScoreAsync(Instances, "alive"));
        // The heartbeat leaves the set a time to live of 50 to 60 seconds.
        Assert.InRange((await redis.KeyTimeToLiveAsync(Instances))!.Value.TotalSeconds, 50, 60);
        // Some member other than alive scores at least now, which shows the heartbeat rescored
        // this host's own member.
        Assert.Contains(await redis.SortedSetRangeByScoreAsync(Instances, now), member => member != "alive");
        // Removes the seeded member so later tests on the same key do not see it.
        await redis.SortedSetRemoveAsync(Instances, "alive");
    }

    [Fact]
    public async Task Redis_isolation_is_healthy_for_a_confined_user_and_degraded_with_a_warning_otherwise()
    {
        // The shared host connects as the default user, so isolation reads Degraded and the
        // warning is in its logs.
        Assert.Equal("Degraded", (await fixture.Host.ReadyAsync()).GetProperty("checks").GetProperty("RedisIsolation").GetString());
        Assert.Contains(fixture.Host.Logs, log => log.StartsWith(Warning));

        var admin = (await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379")).GetDatabase();
        // The ACL user may only touch keys under Example: and the instances set; a host using it
        // gets Healthy for isolation and Redis and logs no warning.
        await admin.ExecuteAsync("ACL", "SETUSER", "example-host", "reset", "on", ">example-secret", "~Example:*", $"~{Instances}", "+@all");
        await using var confined = new Host(fixture.Core, ("Redis:Configuration", "127.0.0.1:6379,user=example-host,password=example-secret"));
        var ready = await confined.ReadyAsync();
        Assert.Equal("Healthy", ready.GetProperty("checks").GetProperty("RedisIsolation").GetString());
        Assert.Equal("Healthy", ready.GetProperty("checks").GetProperty("Redis").GetString());
        Assert.DoesNotContain(confined.Logs, log => log.StartsWith(Warning));
    }

    [Fact]
    public async Task Readiness_fails_on_each_unreachable_dependency_while_liveness_answers()
    {
        var port = Core.FreePort();
        // A private redis-server on a free port with persistence off; the delay gives it time to
        // accept connections before the host starts.
        using var redisServer = Process.Start("redis-server", $"--bind 127.0.0.1 --port {port} --save \"\" --appendonly no")!;
        await Task.Delay(500);
        // RabbitMQ is pointed at a free port where nothing listens.
        await using var host = new Host(fixture.Core, ("Redis:Configuration", $"127.0.0.1:{port}"), ("RabbitMQ:Connections:Default:Port", Core.FreePort().ToString()));
        // Starts the host while its Redis is still up.
        host.CreateClient();
        // The connection string is changed after start to port 1 with a two-second timeout, and
        // the test expects the Database check to fail with the new value.
        host.Services.GetRequiredService<IConfiguration>()["ConnectionStrings:ModuleHost"] = "Host=127.0.0.1;Port=1;Database=fingate_tests;Timeout=2";
        // Redis goes away after start; Redis then reads Unhealthy while RedisIsolation still reads
        // Healthy.
        redisServer.Kill();
        await redisServer.WaitForExitAsync();

        var response = await host.CreateClient().GetAsync("/health/ready");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        var checks = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("checks");
        foreach (var check in new[] { "Database", "Redis", "RabbitMQ" }) Assert.Equal("Unhealthy", checks.GetProperty(check).GetString());
        Assert.Equal("Healthy", checks.GetProperty("RedisIsolation").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.CreateClient().GetAsync("/health/live")).StatusCode);
    }

    [Fact]
    public async Task Unhandled_errors_answer_a_fixed_500_and_mapped_error_codes_their_status()
    {
        var client = fixture.Host.CreateClient();
        // The unhandled exception's text is absent from the body, which is fixed JSON with status
        // 500.
        var unhandled = await client.GetAsync("test/errors/unhandled");
        Assert.Equal(HttpStatusCode.InternalServerError, unhandled.StatusCode);
        Assert.Equal("""{"error":{"code":"FinGate:InternalError","message":"An internal error occurred."}}""", await unhandled.Content.ReadAsStringAsync());
        var endUser = await client.GetAsync("test/errors/end-user");
        Assert.Equal(HttpStatusCode.BadRequest, endUser.StatusCode);
        Assert.Equal("FinGate:EndUserRequired", (await endUser.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("code").GetString());
    }
}
