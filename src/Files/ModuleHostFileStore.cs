using System;
using Welrivel.Fingate.Modules;
using Microsoft.Extensions.Options;
using Minio;
using Volo.Abp.BlobStoring.Minio;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Files;

/// <summary>
/// Holds the client for this module's own file store, built from this module's own credentials.
/// </summary>
public sealed class ModuleHostFileStore : ISingletonDependency, IDisposable
{
    private readonly Lazy<IMinioClient> client;

    /// <summary>Builds the provider's client lazily from the module's own file options.</summary>
    public ModuleHostFileStore(IOptions<ModuleHostOptions> host, IOptions<FinGateModuleOptions> modules)
    {
        var options = host.Value;
        // Captured once at construction, so changes to file options after startup are not seen.
        IsConfigured = options.Files.IsConfigured;
        CreatesBucket = options.Files.CreateBucket;
        // The container name is normalized the way the Minio provider normalizes container names.
        Bucket = new MinioBlobNamingNormalizer().NormalizeContainerName(
            string.IsNullOrWhiteSpace(options.Files.Bucket) ? ModuleHostOptions.HostedModule(modules.Value).Name : options.Files.Bucket);
        // The client is built lazily, so a host without file storage never validates FilesUri or
        // its credentials.
        client = new Lazy<IMinioClient>(() =>
        {
            var uri = options.FilesUri;
            var builder = new MinioClient()
                .WithEndpoint(uri.Host, uri.Port)
                .WithCredentials(options.Files.AccessKey, options.Files.SecretKey)
                .WithSSL(uri.Scheme == Uri.UriSchemeHttps);
            // Without a region the client is built with none.
            if (!string.IsNullOrWhiteSpace(options.Files.Region))
            {
                builder = builder.WithRegion(options.Files.Region);
            }
            return builder.Build();
        });
    }

    /// <summary>Whether the module's own file storage is configured.</summary>
    public bool IsConfigured { get; }

    /// <summary>Whether missing containers are created on demand. The runtime default is false.</summary>
    public bool CreatesBucket { get; }

    /// <summary>The account's container. Defaults to the module's name; Bucket in options overrides it.</summary>
    public string Bucket { get; }

    /// <summary>The minio client against the module's own store. Fails rather than silently using another store when none is configured.</summary>
    public IMinioClient Client => IsConfigured
        ? client.Value
        : throw new InvalidOperationException($"This module host stores no files. Configure {ModuleHostOptions.Section}:Files to use BLOB containers.");

    /// <summary>The key prefix of one container: host blobs in one fixed "host" segment, tenant blobs under their tenant.</summary>
    public static string Prefix(Guid? tenantId, string normalizedContainerName)
        => tenantId is Guid id ? $"tenants/{id:D}/{normalizedContainerName}/" : "host/" + normalizedContainerName + "/";

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposes only a client that was actually built, so an unused store creates none just to
        // dispose it.
        if (client.IsValueCreated)
        {
            client.Value.Dispose();
        }
    }
}
