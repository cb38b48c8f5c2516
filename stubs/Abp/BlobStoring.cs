// Stand-in for the ABP framework, which the registry does not serve: BLOB containers and their MinIO provider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Volo.Abp.BlobStoring.Minio;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.BlobStoring
{
    public interface IBlobNamingNormalizer
    {
        string NormalizeContainerName(string containerName);
    }

    public class BlobContainerConfiguration
    {
        public Type? ProviderType { get; set; }
        public List<IBlobNamingNormalizer> NamingNormalizers { get; } = new();
        public Dictionary<string, object?> Properties { get; } = new();
    }

    public class BlobContainerConfigurations
    {
        public BlobContainerConfiguration Default { get; } = new();
        public void ConfigureDefault(Action<BlobContainerConfiguration> configure) => configure(Default);
    }

    public class AbpBlobStoringOptions
    {
        public BlobContainerConfigurations Containers { get; } = new();
    }

    public interface IBlobContainerConfigurationProvider
    {
        BlobContainerConfiguration Get(string name);
    }

    /// <summary>Every container uses the default configuration.</summary>
    public class BlobContainerConfigurationProvider(IOptions<AbpBlobStoringOptions> options) : IBlobContainerConfigurationProvider, ITransientDependency
    {
        /// <summary>
        /// This stub gives every container name the default configuration. In ABP, a container
        /// configured by name gets its own configuration, and only unnamed containers fall back to
        /// the default.
        /// </summary>
        public BlobContainerConfiguration Get(string name) => options.Value.Containers.Default;
    }

    public interface IBlobNormalizeNamingService
    {
        string NormalizeContainerName(BlobContainerConfiguration configuration, string containerName);
    }

    public class BlobNormalizeNamingService : IBlobNormalizeNamingService, ITransientDependency
    {
        public string NormalizeContainerName(BlobContainerConfiguration configuration, string containerName) =>
            configuration.NamingNormalizers.Aggregate(containerName, (name, normalizer) => normalizer.NormalizeContainerName(name));
    }

    public class BlobProviderArgs(string containerName, BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken)
    {
        public string ContainerName { get; } = containerName;
        public BlobContainerConfiguration Configuration { get; } = configuration;
        public string BlobName { get; } = blobName;
        public CancellationToken CancellationToken { get; } = cancellationToken;
    }

    public class BlobProviderSaveArgs(string containerName, BlobContainerConfiguration configuration, string blobName,
        Stream blobStream, bool overrideExisting, CancellationToken cancellationToken)
        : BlobProviderArgs(containerName, configuration, blobName, cancellationToken)
    {
        public Stream BlobStream { get; } = blobStream;
        public bool OverrideExisting { get; } = overrideExisting;
    }

    public interface IBlobProvider
    {
        Task SaveAsync(BlobProviderSaveArgs args);
        Task<bool> DeleteAsync(BlobProviderArgs args);
        Task<bool> ExistsAsync(BlobProviderArgs args);
        Task<Stream?> GetOrNullAsync(BlobProviderArgs args);
    }

    /// <summary>
    /// ABP's IBlobContainer also has GetAsync, ExistsAsync and DeleteAsync. This stub offers only
    /// saving and getting-or-null.
    /// </summary>
    public interface IBlobContainer
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
        Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
    }

    /// <summary>The "default" container, on its configured provider or else the one registered provider.</summary>
    public class BlobContainer(IBlobContainerConfigurationProvider configurations, IBlobNormalizeNamingService naming,
        IEnumerable<IBlobProvider> providers) : IBlobContainer, ITransientDependency
    {
        public const string Name = "default";
        private readonly BlobContainerConfiguration configuration = configurations.Get(Name);

        private IBlobProvider Provider => configuration.ProviderType is { } type
            ? providers.First(type.IsInstanceOfType)
            : providers.Single();

        private string ContainerName => naming.NormalizeContainerName(configuration, Name);

        public Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default) =>
            Provider.SaveAsync(new BlobProviderSaveArgs(ContainerName, configuration, name, stream, overrideExisting, cancellationToken));

        public Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default) =>
            Provider.GetOrNullAsync(new BlobProviderArgs(ContainerName, configuration, name, cancellationToken));
    }
}

namespace Volo.Abp.BlobStoring.Minio
{
    /// <summary>
    /// Only BucketName and CreateBucketIfNotExists are kept in the container's Properties. ABP's
    /// MinIO configuration also carries the endpoint, access key, secret key and SSL flag, and
    /// builds the client from them.
    /// </summary>
    public class MinioBlobProviderConfiguration(BlobContainerConfiguration container)
    {
        public string? BucketName
        {
            get => container.Properties.GetValueOrDefault(nameof(BucketName)) as string;
            set => container.Properties[nameof(BucketName)] = value;
        }

        public bool CreateBucketIfNotExists
        {
            get => container.Properties.GetValueOrDefault(nameof(CreateBucketIfNotExists)) is true;
            set => container.Properties[nameof(CreateBucketIfNotExists)] = value;
        }
    }

    public static class MinioBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseMinio(this BlobContainerConfiguration container, Action<MinioBlobProviderConfiguration> configure)
        {
            container.ProviderType = typeof(MinioBlobProvider);
            container.NamingNormalizers.Add(new MinioBlobNamingNormalizer());
            configure(new MinioBlobProviderConfiguration(container));
            return container;
        }
    }

    /// <summary>S3 bucket rules: 3 to 63 lower-case letters, digits, '.' and '-', starting and ending with a letter or digit.</summary>
    public class MinioBlobNamingNormalizer : IBlobNamingNormalizer
    {
        public string NormalizeContainerName(string containerName)
        {
            var name = Regex.Replace(containerName.ToLowerInvariant(), "[^a-z0-9.-]", "");
            name = Regex.Replace(name, @"\.{2,}", ".").Trim('.', '-');
            name = name.Length > 63 ? name[..63].TrimEnd('.', '-') : name;
            return name.PadRight(3, '0');
        }
    }

    public interface IMinioBlobNameCalculator
    {
        string Calculate(BlobProviderArgs args);
    }

    /// <summary>Saves, gets, checks and deletes objects through the client; creates the bucket when allowed.</summary>
    public abstract class MinioBlobProvider(IMinioBlobNameCalculator names, IBlobNormalizeNamingService naming) : IBlobProvider
    {
        protected IBlobNormalizeNamingService BlobNormalizeNamingService { get; } = naming;

        /// <summary>
        /// This stub has no built-in client: a subclass must supply it. ABP's MinioBlobProvider is
        /// concrete and builds the client from the container's endpoint, keys and SSL setting.
        /// </summary>
        protected abstract IMinioClient GetMinioClient(BlobProviderArgs args);

        protected virtual string GetBucketName(BlobProviderArgs args) =>
            new MinioBlobProviderConfiguration(args.Configuration).BucketName is { Length: > 0 } bucket
                ? BlobNormalizeNamingService.NormalizeContainerName(args.Configuration, bucket)
                : args.ContainerName;

        public async Task SaveAsync(BlobProviderSaveArgs args)
        {
            var name = names.Calculate(args);
            var client = GetMinioClient(args);
            var bucket = GetBucketName(args);
            if (new MinioBlobProviderConfiguration(args.Configuration).CreateBucketIfNotExists
                && !await client.BucketExistsAsync(new BucketExistsArgs().WithBucket(bucket), args.CancellationToken))
            {
                await client.MakeBucketAsync(new MakeBucketArgs().WithBucket(bucket), args.CancellationToken);
            }

            if (!args.OverrideExisting && await ExistsAsync(args))
            {
                // Here a plain AbpException is thrown. ABP throws BlobAlreadyExistsException, so a
                // catch written for that type never matches in this stub.
                throw new AbpException($"The BLOB '{args.BlobName}' already exists in container '{args.ContainerName}'.");
            }

            await client.PutObjectAsync(new PutObjectArgs().WithBucket(bucket).WithObject(name)
                .WithStreamData(args.BlobStream).WithObjectSize(args.BlobStream.Length), args.CancellationToken);
        }

        public async Task<bool> DeleteAsync(BlobProviderArgs args)
        {
            if (!await ExistsAsync(args)) return false;
            await GetMinioClient(args).RemoveObjectAsync(
                new RemoveObjectArgs().WithBucket(GetBucketName(args)).WithObject(names.Calculate(args)), args.CancellationToken);
            return true;
        }

        public async Task<bool> ExistsAsync(BlobProviderArgs args)
        {
            try
            {
                await GetMinioClient(args).StatObjectAsync(
                    new StatObjectArgs().WithBucket(GetBucketName(args)).WithObject(names.Calculate(args)), args.CancellationToken);
                return true;
            }
            catch (Exception e) when (e is ObjectNotFoundException or BucketNotFoundException)
            {
                return false;
            }
        }

        public async Task<Stream?> GetOrNullAsync(BlobProviderArgs args)
        {
            if (!await ExistsAsync(args)) return null;
            var memory = new MemoryStream();
            await GetMinioClient(args).GetObjectAsync(new GetObjectArgs().WithBucket(GetBucketName(args)).WithObject(names.Calculate(args))
                .WithCallbackStream((stream, token) => stream.CopyToAsync(memory, token)), args.CancellationToken);
            memory.Position = 0;
            return memory;
        }
    }

    public class AbpBlobStoringMinioModule : AbpModule;
}
