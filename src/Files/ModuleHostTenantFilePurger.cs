/*
 * Deletes every object under one tenant's container prefix in the host's bucket and returns how
 * many were removed. Keys are streamed from a recursive listing into a reused list, and each full
 * list of 1000 keys is sent as one batch delete. The last partial list is sent after the listing
 * ends.
 */
using Welrivel.Fingate.Modules.TenantData;
using Minio.DataModel.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.BlobStoring;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Files;

/// <summary>
/// Deletes tenant module host files from the host's S3 bucket.
/// </summary>
public sealed class ModuleHostTenantFilePurger : ITenantFilePurger, ITransientDependency
{
    private const int BatchSize = 1000; // S3's batch delete limit

    private readonly ModuleHostFileStore _files;
    private readonly IBlobContainerConfigurationProvider _configurations;
    private readonly IBlobNormalizeNamingService _naming;

    public ModuleHostTenantFilePurger(
        ModuleHostFileStore files,
        IBlobContainerConfigurationProvider configurations,
        IBlobNormalizeNamingService naming)
    {
        _files = files;
        _configurations = configurations;
        _naming = naming;
    }

    public async Task<long> PurgeAsync(
        string containerName,
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // If no file store is configured there is nothing to purge, so the method returns 0.
        if (!_files.IsConfigured)
        {
            return 0;
        }

        // The prefix is built from the normalized container name, not from the raw argument.
        var container = _naming.NormalizeContainerName(
            _configurations.Get(containerName), containerName);

        // A missing bucket means no file was ever written.
        if (!await _files.Client.BucketExistsAsync(
                new BucketExistsArgs().WithBucket(_files.Bucket), cancellationToken))
        {
            return 0;
        }

        long deleted = 0;
        var batch = new List<string>(BatchSize);
        // A recursive listing returns objects at every depth below the prefix, not only the first
        // level.
        var arguments = new ListObjectsArgs()
            .WithBucket(_files.Bucket)
            .WithPrefix(ModuleHostFileStore.Prefix(tenantId, container)) // this tenant's files
            .WithRecursive(true);

        await foreach (var item in _files.Client.ListObjectsEnumAsync(arguments, cancellationToken))
        {
            batch.Add(item.Key);
            // With 2500 objects, two full batches of 1000 are deleted inside the loop and the
            // remaining 500 after it. DeleteAsync clears the list, so the count starts again from
            // zero.
            if (batch.Count == BatchSize)
            {
                deleted += await DeleteAsync(batch, cancellationToken);
            }
        }

        // With no matching objects no delete call is made, and 0 is returned.
        if (batch.Count > 0)
        {
            deleted += await DeleteAsync(batch, cancellationToken);
        }

        return deleted;
    }

    /// <summary>
    /// Sends one batch and returns its size. On any reported error it throws, so the caller's
    /// running total is lost with the exception.
    /// </summary>
    private async Task<long> DeleteAsync(
        List<string> keys,
        CancellationToken cancellationToken)
    {
        var errors = await _files.Client.RemoveObjectsAsync(
            new RemoveObjectsArgs().WithBucket(_files.Bucket).WithObjects(keys),
            cancellationToken);

        // The client reports partial failures instead of throwing them.
        if (errors.Count > 0)
        {
            // Only the first error's code and message are included in the message.
            throw new InvalidOperationException(
                $"{errors.Count} of {keys.Count} files could not be deleted: " +
                $"{errors[0].Code} {errors[0].Message}");
        }

        var count = keys.Count;
        // The list is cleared only after a successful delete, so the caller can refill the same
        // list.
        keys.Clear();
        return count;
    }
}
