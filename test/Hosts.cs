/*
 * This is the harness for the host tests. Core runs CoreStandIn's token and JWKS app on a free
 * loopback port and counts JWKS requests. Host is a WebApplicationFactory over the example host's
 * Program, pointed at that Core, a local database and its own bucket. Fixture starts one Core and
 * then one Host for each test class. Tests get tokens from Core.TokenAsync and send them through
 * clients from Host.As. Parallel test runs are off for the whole assembly, so classes that share
 * the local database, Redis keys and bucket server run one at a time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using FinGate.Core.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrivel.Fingate.ModuleHost.Tests;

/// <summary>The example host, as Program starts it, against the loopback services and an in-process Core.</summary>
public sealed class Host(Core core, params (string Key, string? Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// Core.Claims puts this tid in every token unless a test overrides it, and file tests build
    /// object keys from it.
    /// </summary>
    public const string Tenant = "7d6c1c1e-2222-4a4a-9a9a-0123456789ab";
    /// <summary>
    /// The default sub of every token; it is a GUID, which admin subjects need.
    /// </summary>
    public const string Admin = "3f6c1c1e-1111-4a4a-9a9a-0123456789ab";
    /// <summary>
    /// A fresh 12-hex-digit suffix gives each Host a bucket name that no earlier run has used.
    /// </summary>
    public string Bucket { get; } = "example-" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Filled by Sink with the formatted text of each Warning or higher log entry, for tests to
    /// search.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Settings apply in order, so the caller's pairs in the loop below override these
        // defaults, for example ("ModuleHost:Files:CreateBucket", "false").
        builder.UseSetting("ConnectionStrings:ModuleHost", "Host=127.0.0.1;Database=fingate_tests;Username=fingate;Password=fingate");
        builder.UseSetting("ModuleHost:CoreUrl", core.Url);
        // A one-second floor between JWKS fetches lets the key-rotation test see a refetch after
        // waiting just over a second.
        builder.UseSetting("ModuleHost:JwksMinimumRefreshInterval", "00:00:01");
        builder.UseSetting("ModuleHost:Files:Bucket", Bucket);
        builder.UseSetting("ModuleHost:Files:CreateBucket", "true");
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
        builder.ConfigureLogging(logging => logging.AddProvider(new Sink(Logs)));
        // Adds this test assembly's controllers, so the host also serves ErrorsController.
        builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(Host).Assembly));
    }

    /// <summary>
    /// Each call creates a new client; a null token leaves the Authorization header off, for
    /// anonymous requests.
    /// </summary>
    public HttpClient As(string? token)
    {
        var client = CreateClient();
        if (token is not null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The body is parsed whatever the status, so tests can read the checks even from a 503 answer.
    /// </summary>
    public async Task<JsonElement> ReadyAsync() =>
        JsonDocument.Parse(await (await CreateClient().GetAsync("/health/ready")).Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Serves as both provider and logger: every category gets this same instance, BeginScope
    /// returns null, and only Warning and above are queued.
    /// </summary>
    private sealed class Sink(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            { if (IsEnabled(logLevel)) logs.Enqueue(formatter(state, exception)); }
        public void Dispose() { }
    }
}

/// <summary>Errors as a hosted module's own endpoints raise them.</summary>
[ApiController, Route("test/errors")]
public class ErrorsController : ControllerBase
{
    /// <summary>
    /// The exception text is one the 500 body must not contain.
    /// </summary>
    [HttpGet("unhandled")] public void Unhandled() => throw new InvalidOperationException("a detail no caller may see");
    /// <summary>
    /// A BusinessException carrying a code that the host maps to 400.
    /// </summary>
    [HttpGet("end-user")] public void EndUser() => throw new BusinessException("FinGate:EndUserRequired");
}

/// <summary>stubs/Core on a free loopback port, counting its JWKS fetches.</summary>
public sealed class Core : IAsyncDisposable
{
    /// <summary>
    /// Set by StartAsync; RestartAsync and DisposeAsync use it.
    /// </summary>
    private WebApplication? app;
    /// <summary>
    /// The port is found by binding a listener to port 0 and releasing it, and is only taken again
    /// when StartAsync runs.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    /// <summary>
    /// A public field rather than a property, so Interlocked.Increment can take it by ref.
    /// </summary>
    public int JwksFetches;

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task StartAsync()
    {
        // The extra argument keeps this app's logging at Warning and above.
        app = CoreStandIn.Build(["--urls", Url, "--Logging:LogLevel:Default=Warning"]);
        // Counts each request for the JWKS path, then passes it on unchanged.
        app.Use((context, next) =>
        {
            if (context.Request.Path == "/.well-known/jwks.json") Interlocked.Increment(ref JwksFetches);
            return next(context);
        });
        await app.StartAsync();
    }

    public async Task RestartAsync()
    {
        // The rebuilt app creates a new key with a new kid at the same URL, while JwksFetches
        // keeps its count.
        await app!.DisposeAsync();
        await StartAsync();
    }

    /// <summary>An admin's claims for module Example in <see cref="Host.Tenant"/>, with <paramref name="more"/> set over them.</summary>
    public static Dictionary<string, object> Claims(string subType, params (string Key, object Value)[] more)
    {
        // Audience, sub, tenant and an empty perms array are the baseline. Each pair in more
        // overrides or adds one entry; for example ("lifetime", -120) passes through to /tokens,
        // where it sets an exp in the past.
        var claims = new Dictionary<string, object>
        {
            ["aud"] = "fingate-module:Example", ["sub"] = Host.Admin, ["sub_type"] = subType, ["tid"] = Host.Tenant, ["perms"] = Array.Empty<string>()
        };
        foreach (var (key, value) in more) claims[key] = value;
        return claims;
    }

    /// <summary>
    /// Uses a new HttpClient for each call; the response body is the raw token text.
    /// </summary>
    public async Task<string> TokenAsync(string subType, params (string Key, object Value)[] more) =>
        await (await new HttpClient().PostAsJsonAsync(Url + "/tokens", Claims(subType, more))).Content.ReadAsStringAsync();

    public async ValueTask DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
    }
}

/// <summary>One Core and one example host shared by the tests of a class.</summary>
public sealed class Fixture : IAsyncLifetime
{
    public Core Core { get; } = new();
    public Host Host { get; private set; } = null!;

    /// <summary>
    /// CreateClient starts the host here, so its startup work is done before any test in the class
    /// runs.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Core.StartAsync();
        Host = new Host(Core);
        Host.CreateClient();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the Core it validates tokens against.
        await Host.DisposeAsync();
        await Core.DisposeAsync();
    }
}
