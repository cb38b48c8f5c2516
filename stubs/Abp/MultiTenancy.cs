// Stand-in for the ABP framework, which the registry does not serve: ambient tenant and the request's principal.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    [Flags]
    public enum MultiTenancySides { Tenant = 1, Host = 2, Both = Tenant | Host }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        /// <summary>
        /// Only the id changes here. ABP's Change also takes a tenant name, and ABP's
        /// ICurrentTenant also exposes Name and IsAvailable.
        /// </summary>
        public IDisposable Change(Guid? id)
        {
            var previous = Current.Value;
            Current.Value = id;
            return new DisposeAction(() => Current.Value = previous);
        }
    }

    public class AbpTenantResolveOptions
    {
        public List<object> TenantResolvers { get; } = new();
        public string? FallbackTenant { get; set; }
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public static string UserName { get; set; } = ClaimTypes.Name;
        public static string Role { get; set; } = ClaimTypes.Role;
        public static string UserId { get; set; } = ClaimTypes.NameIdentifier;
        public static string ClientId { get; set; } = "client_id";
        public static string TenantId { get; set; } = "tenantid";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
    }

    public class HttpContextCurrentPrincipalAccessor(IHttpContextAccessor http) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        public ClaimsPrincipal? Principal => http.HttpContext?.User ?? Thread.CurrentPrincipal as ClaimsPrincipal;
    }
}
