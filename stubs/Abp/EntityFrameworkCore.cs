// Stand-in for the ABP framework, which the registry does not serve: DbContexts on Npgsql, plain job and event tables, a plain unit of work.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Data
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConnectionStringNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace Volo.Abp.Timing
{
    public class AbpClockOptions
    {
        public DateTimeKind Kind { get; set; } = DateTimeKind.Unspecified;
    }
}

namespace Volo.Abp.Validation
{
    public class AbpValidationException(string message, IList<System.ComponentModel.DataAnnotations.ValidationResult> validationErrors)
        : AbpException(message)
    {
        public IList<System.ComponentModel.DataAnnotations.ValidationResult> ValidationErrors { get; } = validationErrors;
    }
}

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Begin(bool requiresNew = false);
    }

    /// <summary>Plain: each DbContext saves on its own, so a unit of work has nothing to commit.</summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        public IUnitOfWork Begin(bool requiresNew = false) => new UnitOfWork();

        private sealed class UnitOfWork : IUnitOfWork
        {
            /// <summary>
            /// Completing does nothing here, so a caller must call SaveChangesAsync on each context
            /// itself. In ABP, completing a unit of work saves the changes of its DbContexts and
            /// commits the transaction.
            /// </summary>
            public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
            public void Dispose() { }
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpUnitOfWorkApplicationBuilderExtensions
    {
        /// <summary>
        /// The pipeline is returned unchanged. ABP adds unit-of-work middleware at this point.
        /// </summary>
        public static IApplicationBuilder UseUnitOfWork(this IApplicationBuilder app) => app;
    }
}

namespace Volo.Abp.BackgroundJobs
{
    /// <summary>
    /// This record has fewer columns than ABP's BackgroundJobRecord, which also has LastTryTime and
    /// Priority.
    /// </summary>
    public class BackgroundJobRecord
    {
        public Guid Id { get; set; }
        public string JobName { get; set; } = null!;
        public string JobArgs { get; set; } = null!;
        public short TryCount { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime NextTryTime { get; set; }
        public bool IsAbandoned { get; set; }
    }
}

namespace Volo.Abp.BackgroundJobs.EntityFrameworkCore
{
    public interface IBackgroundJobsDbContext
    {
        DbSet<BackgroundJobRecord> BackgroundJobs { get; }
    }

    [DependsOn(typeof(Volo.Abp.EntityFrameworkCore.PostgreSql.AbpEntityFrameworkCorePostgreSqlModule))]
    public class AbpBackgroundJobsEntityFrameworkCoreModule : AbpModule;
}

namespace Volo.Abp.EntityFrameworkCore.DistributedEvents
{
    public class OutgoingEventRecord
    {
        public Guid Id { get; set; }
        public string EventName { get; set; } = null!;
        public byte[] EventData { get; set; } = null!;
        public DateTime CreationTime { get; set; }
    }

    public class IncomingEventRecord
    {
        public Guid Id { get; set; }
        public string MessageId { get; set; } = null!;
        public string EventName { get; set; } = null!;
        public byte[] EventData { get; set; } = null!;
        public DateTime CreationTime { get; set; }
        public bool Processed { get; set; }
    }

    public interface IHasEventOutbox
    {
        DbSet<OutgoingEventRecord> OutgoingEvents { get; }
    }

    public interface IHasEventInbox
    {
        DbSet<IncomingEventRecord> IncomingEvents { get; }
    }
}

namespace Volo.Abp.EntityFrameworkCore.Modeling
{
    public static class AbpModelBuilderExtensions
    {
        public static void ConfigureBackgroundJobs(this ModelBuilder builder) =>
            builder.Entity<BackgroundJobRecord>(b =>
            {
                b.ToTable("AbpBackgroundJobs");
                b.Property(x => x.JobName).IsRequired().HasMaxLength(128);
                b.Property(x => x.JobArgs).IsRequired();
            });

        public static void ConfigureEventOutbox(this ModelBuilder builder) =>
            builder.Entity<OutgoingEventRecord>(b =>
            {
                b.ToTable("AbpEventOutbox");
                b.Property(x => x.EventName).IsRequired().HasMaxLength(256);
            });

        public static void ConfigureEventInbox(this ModelBuilder builder) =>
            builder.Entity<IncomingEventRecord>(b =>
            {
                b.ToTable("AbpEventInbox");
                b.Property(x => x.MessageId).IsRequired().HasMaxLength(128);
                b.Property(x => x.EventName).IsRequired().HasMaxLength(256);
            });
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    /// <summary>
    /// This is a bare DbContext. ABP's AbpDbContext also applies tenant and soft-delete filters,
    /// auditing properties and entity event publishing.
    /// </summary>
    public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options)
        where TDbContext : DbContext;

    public class AbpDbContextConfigurationContext(string connectionString, DbContextOptionsBuilder builder)
    {
        public string ConnectionString { get; } = connectionString;
        public DbContextOptionsBuilder DbContextOptions { get; } = builder;
    }

    public static class AbpDbContextConfigurationContextPostgreSqlExtensions
    {
        public static DbContextOptionsBuilder UseNpgsql(this AbpDbContextConfigurationContext context,
            Action<NpgsqlDbContextOptionsBuilder>? npgsql = null) =>
            context.DbContextOptions.UseNpgsql(context.ConnectionString, npgsql);
    }

    public class AbpDbContextOptions
    {
        internal Dictionary<Type, Action<AbpDbContextConfigurationContext>> Configurators { get; } = new();

        public void Configure<TDbContext>(Action<AbpDbContextConfigurationContext> action) where TDbContext : DbContext =>
            Configurators[typeof(TDbContext)] = action;
    }

    public class AbpDbContextRegistrationOptions(IServiceCollection services, Type dbContextType)
    {
        /// <summary>
        /// The sides argument is ignored, so the replacement holds for host and tenants alike. ABP
        /// applies it only on the given sides.
        /// </summary>
        public void ReplaceDbContext<TOtherDbContext>(MultiTenancySides sides = MultiTenancySides.Both) =>
            services.AddTransient(typeof(TOtherDbContext), provider => provider.GetRequiredService(dbContextType));
    }

    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>Registers the context with the connection string "ConnectionStrings:{its ConnectionStringName}".</summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services,
            Action<AbpDbContextRegistrationOptions>? options = null) where TDbContext : DbContext
        {
            options?.Invoke(new AbpDbContextRegistrationOptions(services, typeof(TDbContext)));
            return services.AddDbContext<TDbContext>((provider, builder) =>
            {
                var name = typeof(TDbContext).GetCustomAttribute<ConnectionStringNameAttribute>()?.Name ?? "Default";
                // A named connection string that is missing throws here. ABP's resolver falls back
                // to the Default connection string in that case.
                var connectionString = provider.GetRequiredService<IConfiguration>().GetConnectionString(name)
                    ?? throw new AbpException($"ConnectionStrings:{name} is required.");
                // Only per-context configurators exist. ABP also lets one configurator apply to
                // every context; here a context with no Configure entry gets no database provider.
                if (provider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value.Configurators
                        .TryGetValue(typeof(TDbContext), out var configure))
                {
                    configure(new AbpDbContextConfigurationContext(connectionString, builder));
                }
            });
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore.PostgreSql
{
    public class AbpEntityFrameworkCorePostgreSqlModule : AbpModule;
}
