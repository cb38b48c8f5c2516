using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Authentication;

/// <summary>
/// Core's module-token signing keys, by key id, as Core publishes them at <c>/.well-known/jwks.json</c>.
/// </summary>
public sealed class CoreJwksCache : ISingletonDependency
{
    /// <summary>The named HTTP client the set is fetched with.</summary>
    public const string HttpClientName = "FinGate.ModuleHost.CoreJwks";

    private readonly IHttpClientFactory _clients;
    private readonly IOptions<ModuleHostOptions> _options;
    private readonly ILogger<CoreJwksCache> _logger;
    private readonly SemaphoreSlim _fetching = new(1, 1);
    private IReadOnlyDictionary<string, SecurityKey> _keys = new Dictionary<string, SecurityKey>();
    private DateTimeOffset _lastFetch = DateTimeOffset.MinValue;

    public CoreJwksCache(IHttpClientFactory clients, IOptions<ModuleHostOptions> options, ILogger<CoreJwksCache> logger)
    {
        _clients = clients;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// The key of <paramref name="kid"/>. An unknown kid refetches the set once, but never sooner than
    /// JwksMinimumRefreshInterval after the last fetch, so unknown kids cannot drive requests at Core.
    /// </summary>
    public async Task<SecurityKey?> FindAsync(string kid, CancellationToken cancellationToken)
    {
        if (_keys.TryGetValue(kid, out var key)) return key;
        await _fetching.WaitAsync(cancellationToken);
        try
        {
            if (!_keys.ContainsKey(kid) && DateTimeOffset.UtcNow - _lastFetch >= _options.Value.JwksMinimumRefreshInterval)
            {
                await FetchAsync(cancellationToken);
            }
        }
        finally
        {
            _fetching.Release();
        }
        return _keys.GetValueOrDefault(kid);
    }

    /// <summary>Fetches the set now; a failed fetch keeps the keys already held.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _fetching.WaitAsync(cancellationToken);
        try
        {
            await FetchAsync(cancellationToken);
        }
        finally
        {
            _fetching.Release();
        }
    }

    private async Task FetchAsync(CancellationToken cancellationToken)
    {
        _lastFetch = DateTimeOffset.UtcNow;
        try
        {
            var json = await _clients.CreateClient(HttpClientName)
                .GetStringAsync(new Uri(_options.Value.CoreUri, "/.well-known/jwks.json"), cancellationToken);
            _keys = new JsonWebKeySet(json).Keys
                .Where(key => !string.IsNullOrEmpty(key.Kid))
                .ToDictionary(key => key.Kid, key => (SecurityKey)key);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Could not fetch Core's module-token signing keys; keeping the {Count} held.", _keys.Count);
        }
    }
}

/// <summary>Refreshes <see cref="CoreJwksCache"/> every JwksRefreshInterval.</summary>
public sealed class CoreJwksRefreshWorker : AsyncPeriodicBackgroundWorkerBase
{
    public CoreJwksRefreshWorker(Volo.Abp.Threading.AbpAsyncTimer timer, IServiceScopeFactory scopes, IOptions<ModuleHostOptions> options)
        : base(timer, scopes)
    {
        Timer.Period = (int)options.Value.JwksRefreshInterval.TotalMilliseconds;
    }

    protected override Task DoWorkAsync(PeriodicBackgroundWorkerContext context)
        => context.ServiceProvider.GetRequiredService<CoreJwksCache>().RefreshAsync();
}
