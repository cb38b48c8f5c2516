using System.Linq;
using Microsoft.Extensions.Options;
using Minio;
using Volo.Abp.BlobStoring;
using Volo.Abp.BlobStoring.Minio;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Files;

/// <summary>Uses this module host's own Minio account instead of Core's shared provider client.</summary>
public class ModuleHostBlobProvider : MinioBlobProvider, ITransientDependency
{
    private ModuleHostFileStore files;

    /// <summary>The dependencies Minio's provider takes, plus this module's own store.</summary>
    public ModuleHostBlobProvider(IMinioBlobNameCalculator names, IBlobNormalizeNamingService naming, ModuleHostFileStore files)
        : base(names, naming)
    {
        this.files = files;
    }

    /// <inheritdoc />
    protected override IMinioClient GetMinioClient(BlobProviderArgs args) => files.Client;
}

/// <summary>Places blob names under the current tenant's prefix, after validating them.</summary>
public sealed class ModuleHostBlobNameCalculator : IMinioBlobNameCalculator
{
    private Volo.Abp.MultiTenancy.ICurrentTenant tenant;
    /// <summary>Longest blob name this calculator accepts, in UTF-8 bytes, leaving room for
    /// <see cref="ModuleHostFileStore.Prefix"/> within the store's key limit.</summary>
    public const int MaxNameBytes = 900;

    /// <summary>Scopes the provider's names to the current tenant.</summary>
    public ModuleHostBlobNameCalculator(Volo.Abp.MultiTenancy.ICurrentTenant tenant)
    {
        this.tenant = tenant;
    }

    /// <inheritdoc />
    public string Calculate(BlobProviderArgs args) => ModuleHostFileStore.Prefix(tenant.Id, args.ContainerName) + Validate(args.BlobName);

    /// <summary>
    /// Rejects empty or over-long names, backslashes, control characters, and empty, '.' or '..' segments.
    /// </summary>
    public static string Validate(string name)
    {
        // Names are checked in UTF-8 bytes, not characters, so a 300-character name of three-byte
        // characters reaches the limit.
        if (string.IsNullOrEmpty(name)
            || System.Text.Encoding.UTF8.GetByteCount(name) > MaxNameBytes
            || name.Contains('\\')
            || name.Any(char.IsControl)
            || name.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            throw new Volo.Abp.Validation.AbpValidationException(
                "The file name is not valid.",
                [new System.ComponentModel.DataAnnotations.ValidationResult(
                    $"A file name has at most {MaxNameBytes} bytes in segments separated by '/', none of them empty, " +
                    "'.' or '..', and no '\\' or control characters.",
                    ["BlobName"])]);
        }
        // A valid name is returned unchanged, so callers append exactly what they passed.
        return name;
    }
}
