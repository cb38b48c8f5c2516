using System;
using System.Linq;
using Welrivel.Fingate.Modules;

namespace Welrivel.Fingate.ModuleHost;

/// <summary>Configuration this module host reads from the <c>ModuleHost</c> section.</summary>
public sealed class ModuleHostOptions
{
    /// <summary>The configuration section bound to this class.</summary>
    public const string Section = "ModuleHost";

    /// <summary>
    /// Requires Core's address and the file store's to use HTTPS. Off only for loopback development without
    /// certificates.
    /// </summary>
    public bool RequireHttps { get; set; } = true;

    /// <summary>The address Core listens on, as reachable from this module host. Required.</summary>
    public string? CoreUrl { get; set; }

    /// <summary>
    /// <see cref="CoreUrl"/>, checked: an absolute HTTPS address, or HTTP when <see cref="RequireHttps"/> is off.
    /// </summary>
    public Uri CoreUri
    {
        get
        {
            // Rejects relative addresses and any scheme but HTTP or HTTPS; HTTP passes only when
            // RequireHttps is off.
            if (!Uri.TryCreate(CoreUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || uri.Scheme == Uri.UriSchemeHttp && RequireHttps)
            {
                // This getter checks on every read and throws, so callers see misconfiguration
                // when they first use the address, not at binding.
                throw new InvalidOperationException(
                    $"Configure {Section}:CoreUrl as Core's absolute internal address{(RequireHttps ? " over HTTPS." : ".")}");
            }
            return uri;
        }
    }

    /// <summary>
    /// The file store's <see cref="ModuleHostFileOptions.Url"/>, checked the way <see cref="CoreUri"/> is, with
    /// both credential keys required.
    /// </summary>
    public Uri FilesUri
    {
        get
        {
            // The same scheme rule as CoreUri, plus both credentials must be non-blank; a Url
            // alone is not enough.
            if (!Uri.TryCreate(Files.Url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || uri.Scheme == Uri.UriSchemeHttp && RequireHttps
                || string.IsNullOrWhiteSpace(Files.AccessKey)
                || string.IsNullOrWhiteSpace(Files.SecretKey))
            {
                throw new InvalidOperationException(
                    $"Configure {Section}:Files:Url as an absolute S3-compatible address" +
                    $"{(RequireHttps ? " over HTTPS" : "")}, with {Section}:Files:AccessKey and SecretKey.");
            }
            return uri;
        }
    }

    /// <summary>The one module this host links; fails unless exactly one is declared.</summary>
    public static FinGateModuleDescriptor HostedModule(FinGateModuleOptions modules)
    {
        // Zero modules or several both fail here, since the instance key, bucket name and health
        // report all depend on a single hosted module.
        if (modules.Modules.Count != 1)
        {
            throw new InvalidOperationException(
                $"A module host links exactly one FinGate module; {modules.Modules.Count} are declared.");
        }
        // Single is safe after the count check above.
        return modules.Modules.Single();
    }

    /// <summary>How often the JWKS is refreshed in the background.</summary>
    public TimeSpan JwksRefreshInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>The floor between JWKS fetches the JWT middleware may trigger.</summary>
    public TimeSpan JwksMinimumRefreshInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The prefix Core publishes module instances under; the complete key is this plus the module's service name.
    /// </summary>
    public string InstanceKeyPrefix { get; set; } = "FinGate:instances:";

    /// <summary>How long shutdown waits for in-flight requests to finish.</summary>
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The module's own file storage. A module that stores nothing leaves this unconfigured.</summary>
    public ModuleHostFileOptions Files { get; set; } = new();
}

/// <summary>Where a module host stores its files, as an S3-compatible service.</summary>
public sealed class ModuleHostFileOptions
{
    /// <summary>Whether file storage is configured.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Url);

    /// <summary>The store's address, as reachable from this module host. Required to store files.</summary>
    public string? Url { get; set; }

    /// <summary>Access key of the module's own store account. Required to store files.</summary>
    public string? AccessKey { get; set; }

    /// <summary>Secret key of the module's own store account. Required to store files.</summary>
    public string? SecretKey { get; set; }

    /// <summary>The store's signing region, when its signatures carry one.</summary>
    public string? Region { get; set; }

    /// <summary>The store's container name. Defaults to the module's own name.</summary>
    public string? Bucket { get; set; }

    /// <summary>Whether the provider creates the container when absent. Off by default.</summary>
    public bool CreateBucket { get; set; }
}
