/*
 * Reports whether the host's file store can be reached, by checking for its bucket. The check is
 * healthy when the bucket exists or the store is allowed to create it.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Minio.DataModel.Args;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Welrivel.Fingate.ModuleHost.Files;

public sealed class ModuleHostFilesCheck : IHealthCheck, ITransientDependency
{
    private readonly ModuleHostFileStore _files;

    public ModuleHostFilesCheck(ModuleHostFileStore files)
    {
        _files = files;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A short timeout keeps the probe inside the caller's request timeout.
            var exists = await _files.Client.BucketExistsAsync(
                new BucketExistsArgs().WithBucket(_files.Bucket),
                cancellationToken).WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);

            // A missing bucket is created on the first save when that is allowed.
            return exists || _files.CreatesBucket
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy($"The bucket '{_files.Bucket}' does not exist.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation from the caller's own token propagate. A timeout from
            // WaitAsync or any other failure becomes Unhealthy, with the exception attached.
            return HealthCheckResult.Unhealthy("The file storage is unavailable.", exception);
        }
    }
}
