using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welrivel.Fingate.Modules.Data
{
    /// <summary>Migrates a hosted module's own schema.</summary>
    public interface IModuleDbSchemaMigrator
    {
        Task MigrateAsync();
    }
}

namespace Welrivel.Fingate.Modules.TenantData
{
    /// <summary>Deletes one tenant's files of a container and returns how many were deleted.</summary>
    public interface ITenantFilePurger
    {
        Task<long> PurgeAsync(string containerName, Guid tenantId, CancellationToken cancellationToken = default);
    }
}
