/*
 * Builds the context for Entity Framework design-time tools, using a fixed local connection string
 * and the same timestamp switch and Npgsql settings as the running host.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Welrivel.Fingate.ModuleHost.Data;

public class ModuleHostDbContextFactory : IDesignTimeDbContextFactory<ModuleHostDbContext>
{
    public ModuleHostDbContext CreateDbContext(string[] args)
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        return new ModuleHostDbContext(
            new DbContextOptionsBuilder<ModuleHostDbContext>()
                .UseNpgsql("Host=localhost;Database=ModuleHost",
                    ModuleHostDbContext.Npgsql)
                .Options);
    }
}
