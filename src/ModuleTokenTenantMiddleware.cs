using System;
using System.Threading.Tasks;
using Welrivel.Fingate.ModuleHost.Authentication;
using Microsoft.AspNetCore.Http;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Welrivel.Fingate.ModuleHost;

/// <summary>
/// Places the tenant the gateway proved on a module token into <see cref="ICurrentTenant"/> for the whole request.
/// Every repository and Redis-backed store reads tenancy from that, so once it is ambient nothing else in the module
/// needs to know module tokens exist. Service tokens carry no tenant and leave the request on the host.
/// </summary>
public sealed class ModuleTokenTenantMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Reads the tenant the gateway proved on a module token and makes it the ambient tenant around the whole
    /// pipeline, restoring the previous tenant once the request completes.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, ICurrentTenant tenant)
    {
        // Only a principal authenticated as a module token yields a tenant; any other
        // authentication type, including service tokens, leaves the id null and the request on the
        // host.
        var tenantId = context.User.Identity?.AuthenticationType == ModuleTokenAuthenticationHandler.SchemeName
            ? context.User.FindFirst(AbpClaimTypes.TenantId)?.Value
            : null;

        // Guid.Parse throws on a malformed tenant claim rather than falling back to the host.
        // Disposing the change restores the previous tenant even when the pipeline throws.
        using (tenant.Change(tenantId is null ? null : Guid.Parse(tenantId)))
        {
            // Everything downstream runs inside the changed tenant, so it must stay within the
            // using block.
            await next(context);
        }
    }
}
