/*
 * Registers the Example module with the host and gives it endpoints that each exercise one host
 * service: tenant and feature lookup, permission policies, step-up checks on an intercepted
 * service, blob storage and tenant file purging. Each endpoint's ModuleExposure lists the subject
 * types of module tokens it serves. ModuleExposureMiddleware answers 404 to a module token whose
 * subject type is not listed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.BlobStoring;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Features;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.Modules;
using Welrivel.Fingate.Modules.TenantData;

namespace Welrivel.Fingate.ModuleHost.Example;

/// <summary>A host program for one FinGate module, "Example".</summary>
[DependsOn(typeof(FinGateModuleHostModule))]
public class ExampleHostModule : AbpModule
{
    /// <summary>
    /// Adds the descriptor to FinGateModuleOptions with contracts version 1.0 and a session API.
    /// Its EnablementFeature is Example.Enabled, the same feature MeAsync checks.
    /// </summary>
    public override void ConfigureServices(ServiceConfigurationContext context) =>
        Configure<FinGateModuleOptions>(options => options.Modules.Add(new FinGateModuleDescriptor("Example", new Version(1, 0), true)));
}

public interface IExampleApprovalService
{
    Task<string> ApproveAsync();
}

public class ExampleApprovalService : IExampleApprovalService, ITransientDependency
{
    /// <summary>
    /// Requires a step-up to level mfa no more than 300 seconds ago.
    /// ModuleStepUpInterceptorRegistrar looks for this attribute and wraps the service, so the
    /// check runs when the call goes through IExampleApprovalService.
    /// </summary>
    [RequiresStepUp("mfa", 300)]
    public Task<string> ApproveAsync() => Task.FromResult("approved");
}

/// <summary>The hosted module's part: what a module's own endpoints ask of the module host.</summary>
[ApiController]
[Route("api/example")]
public class ExampleController(ICurrentTenant tenant, IFeatureChecker features) : ControllerBase
{
    [HttpGet("me"), Authorize, ModuleExposure("admin", "integration", "session")]
    public async Task<object> MeAsync() => new
    {
        tenantId = tenant.Id,
        subjectType = User.FindFirst(ModuleTokenClaimTypes.SubjectType)?.Value,
        exampleEnabled = await features.IsEnabledAsync("Example.Enabled")
    };

    [HttpGet("read"), Authorize("Example.Read"), ModuleExposure("admin", "integration")]
    public object Read() => new { read = true };

    [HttpPost("approve"), Authorize, ModuleExposure("admin")]
    public async Task<object> ApproveAsync([FromServices] IExampleApprovalService approvals) => new { result = await approvals.ApproveAsync() };

    // A name's '/' travels as %2F, which routing leaves encoded.
    [HttpPut("files/{name}"), Authorize, ModuleExposure("admin", "integration")]
    public async Task<IActionResult> PutFileAsync(string name, [FromServices] IBlobContainer files)
    {
        // For example, a%2Fb.txt becomes a/b.txt before it is used as the blob name.
        name = Uri.UnescapeDataString(name);
        using var content = new MemoryStream();
        await Request.Body.CopyToAsync(content);
        // The buffer is rewound after the copy; left at its end, SaveAsync would read nothing.
        content.Position = 0;
        // Passing true overwrites any blob of the same name.
        await files.SaveAsync(name, content, true);
        return NoContent();
    }

    /// <summary>
    /// The name is unescaped as in PutFileAsync; a name with no blob answers 404.
    /// </summary>
    [HttpGet("files/{name}"), Authorize, ModuleExposure("admin", "integration")]
    public async Task<IActionResult> GetFileAsync(string name, [FromServices] IBlobContainer files) =>
        await files.GetOrNullAsync(Uri.UnescapeDataString(name)) is { } content ? File(content, "application/octet-stream") : NotFound();

    /// <summary>
    /// Only a caller meeting the FinGate.System policy, with an admin or system token, may purge. A
    /// tenantId that is not a guid matches no route.
    /// </summary>
    [HttpDelete("tenants/{tenantId:guid}/files"), Authorize("FinGate.System"), ModuleExposure("admin", "system")]
    public async Task<object> PurgeFilesAsync(Guid tenantId, [FromServices] ITenantFilePurger purger) =>
        new { deleted = await purger.PurgeAsync(BlobContainer.Name, tenantId) };
}
