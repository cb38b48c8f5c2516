/*
 * Applies database migrations at host level: the module host's own tables first, then each
 * registered module schema migrator in the order the container enumerates them. All of it runs
 * with the current tenant cleared, so the work targets the host's own data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welrivel.Fingate.Modules.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Welrivel.Fingate.ModuleHost.Data;

public sealed class ModuleHostDbMigrationService : ITransientDependency
{
    private readonly IServiceProvider _services;
    private readonly IEnumerable<IModuleDbSchemaMigrator> _modules;
    private readonly ICurrentTenant _tenant;
    private readonly ILogger<ModuleHostDbMigrationService> _logger;

    public ModuleHostDbMigrationService(
        IServiceProvider services,
        IEnumerable<IModuleDbSchemaMigrator> modules,
        ICurrentTenant tenant,
        ILogger<ModuleHostDbMigrationService> logger)
    {
        _services = services;
        _modules = modules;
        _tenant = tenant;
        _logger = logger;
    }

    public async Task MigrateAsync()
    {
        // Migrate in the host's own scope, with no tenant in force.
        using (_tenant.Change(null))
        {
            _logger.LogInformation("Migrating the module host's tables...");
            // The host's tables are migrated before any module; an exception here stops the run
            // before any module is touched.
            await _services.GetRequiredService<ModuleHostDbContext>().Database.MigrateAsync();

            foreach (var migrator in _modules)
            {
                _logger.LogInformation(
                    "Migrating module schema {Migrator}...", migrator.GetType().Name);

                // A failing migrator throws out of the loop, so later modules stay unmigrated; the
                // using block still restores the previous tenant.
                await migrator.MigrateAsync();
            }

            _logger.LogInformation("Module host migration completed.");
        }
    }
}
