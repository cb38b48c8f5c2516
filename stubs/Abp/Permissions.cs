// Stand-in for the ABP framework, which the registry does not serve: permission checks and the policies that ask them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Collections;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Authorization.Permissions;

public enum PermissionGrantResult { Undefined, Granted, Prohibited }

public class PermissionDefinition(string name)
{
    public string Name { get; } = name;
}

public class PermissionValueCheckContext(PermissionDefinition permission, ClaimsPrincipal? principal)
{
    public PermissionDefinition Permission { get; } = permission;
    public ClaimsPrincipal? Principal { get; } = principal;
}

public class PermissionValuesCheckContext(List<PermissionDefinition> permissions, ClaimsPrincipal? principal)
{
    public List<PermissionDefinition> Permissions { get; } = permissions;
    public ClaimsPrincipal? Principal { get; } = principal;
}

public class MultiplePermissionGrantResult
{
    public Dictionary<string, PermissionGrantResult> Result { get; } = new();
}

/// <summary>No grants are persisted here.</summary>
public interface IPermissionStore;

public class NullPermissionStore : IPermissionStore, ISingletonDependency;

public abstract class PermissionValueProvider(IPermissionStore store)
{
    protected IPermissionStore PermissionStore { get; } = store;
    public abstract string Name { get; }
    public abstract Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context);
    public abstract Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context);
}

public class AbpPermissionOptions
{
    public ITypeList<PermissionValueProvider> ValueProviders { get; } = new TypeList<PermissionValueProvider>();
}

public interface IPermissionChecker
{
    Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name);
}

/// <summary>Granted when a provider grants and none prohibits.</summary>
public class PermissionChecker(IServiceProvider services, IOptions<AbpPermissionOptions> options) : IPermissionChecker, ITransientDependency
{
    public async Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name)
    {
        // Any name is checked as given. ABP's checker first looks up the permission and returns
        // false when it is not defined or not enabled.
        var granted = false;
        foreach (var type in options.Value.ValueProviders)
        {
            var provider = (PermissionValueProvider)ActivatorUtilities.GetServiceOrCreateInstance(services, type);
            var result = await provider.CheckAsync(new PermissionValueCheckContext(new PermissionDefinition(name), principal));
            if (result == PermissionGrantResult.Prohibited) return false;
            granted |= result == PermissionGrantResult.Granted;
        }
        return granted;
    }
}

public class PermissionRequirement(string permissionName) : IAuthorizationRequirement
{
    public string PermissionName { get; } = permissionName;
}

public class PermissionRequirementHandler(IPermissionChecker checker) : AuthorizationHandler<PermissionRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (await checker.IsGrantedAsync(context.User, requirement.PermissionName)) context.Succeed(requirement);
    }
}

/// <summary>A policy name that is no registered policy is taken as a permission.</summary>
public class PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
{
    /// <summary>
    /// Every name that is not a registered policy becomes a permission policy. ABP's provider does
    /// so only for a defined permission and otherwise returns null.
    /// </summary>
    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName) =>
        await base.GetPolicyAsync(policyName)
        ?? new AuthorizationPolicyBuilder().AddRequirements(new PermissionRequirement(policyName)).Build();
}
