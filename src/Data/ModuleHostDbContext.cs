/*
 * Maps the module host's own PostgreSQL schema with Entity Framework Core, holding the ABP
 * background job, event outbox and event inbox tables, and registers that context in an ABP
 * module. The static Npgsql callback is passed both to the runtime registration and to the
 * design-time factory, so migrations and the running host place their migration history table in
 * the same schema. The module turns on Npgsql's legacy timestamp switch and sets the ABP clock to
 * UTC before the context is used.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundJobs.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Volo.Abp.EntityFrameworkCore.Modeling;
using Volo.Abp.EntityFrameworkCore.PostgreSql;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace Welrivel.Fingate.ModuleHost.Data;

/// <summary>
/// The connection string is looked up under the name "ModuleHost".
/// </summary>
[ConnectionStringName(ConnectionStringName)]
public class ModuleHostDbContext :
    AbpDbContext<ModuleHostDbContext>,
    IBackgroundJobsDbContext,
    IHasEventOutbox,
    IHasEventInbox
{
    public const string ConnectionStringName = "ModuleHost";

    /// <summary>
    /// This schema is used for tables mapped without an explicit schema and for the migration
    /// history table.
    /// </summary>
    public const string Schema = "fingate_host";

    public ModuleHostDbContext(DbContextOptions<ModuleHostDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Entity Framework fills these sets when the context is built; null! only quiets the nullable
    /// warnings.
    /// </summary>
    public DbSet<BackgroundJobRecord> BackgroundJobs { get; set; } = null!;
    public DbSet<OutgoingEventRecord> OutgoingEvents { get; set; } = null!;
    public DbSet<IncomingEventRecord> IncomingEvents { get; set; } = null!;

    public static void Npgsql(NpgsqlDbContextOptionsBuilder options)
    {
        // Keeps the migration history in fingate_host, beside the tables it tracks, instead of the
        // default schema.
        options.MigrationsHistoryTable("__EFMigrationsHistory", Schema);
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Set after the base call, so every table configured below without its own schema lands in
        // fingate_host.
        builder.HasDefaultSchema(Schema);
        builder.ConfigureBackgroundJobs();
        builder.ConfigureEventOutbox();
        builder.ConfigureEventInbox();
    }
}

[DependsOn(
    typeof(AbpEntityFrameworkCorePostgreSqlModule),
    typeof(AbpBackgroundJobsEntityFrameworkCoreModule))]
public class FinGateModuleHostDataModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // Set in the pre-configure phase so Npgsql's older DateTime handling is in force before
        // any context is built.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpClockOptions>(options =>
        {
            // The ABP clock then produces UTC DateTime values.
            options.Kind = DateTimeKind.Utc;
        });

        // The host and the tenants both use the host's background job tables.
        context.Services.AddAbpDbContext<ModuleHostDbContext>(options =>
        {
            options.ReplaceDbContext<IBackgroundJobsDbContext>(
                MultiTenancySides.Both);
        });

        Configure<AbpDbContextOptions>(options =>
        {
            options.Configure<ModuleHostDbContext>(c =>
            {
                // Reuses the same Npgsql callback as the design-time factory.
                c.UseNpgsql(ModuleHostDbContext.Npgsql);
            });
        });
    }
}
