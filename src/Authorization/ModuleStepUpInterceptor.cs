/*
 * Adds ModuleStepUpInterceptor to each service that carries RequiresStepUpAttribute. That
 * interceptor admits a call only when the current principal's step-up claims meet the attribute.
 * The level claim must equal the required level, and the max-age claim must parse and be no larger
 * than the allowed seconds. A step-up-until claim, when present, must lie in the future. Otherwise
 * the call fails with a BusinessException coded FinGate:StepUpRequired.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.Modules;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DynamicProxy;
using Volo.Abp.Security.Claims;

namespace Welrivel.Fingate.ModuleHost.Authorization;

public static class ModuleStepUpInterceptorRegistrar
{
    /// <summary>Intercepts a service whose class or any of whose methods carries <see cref="RequiresStepUpAttribute"/>.</summary>
    public static void RegisterIfNeeded(IOnServiceRegistredContext context)
    {
        // Inherited attributes count, and non-public instance methods are searched as well.
        if (context.ImplementationType.IsDefined(typeof(RequiresStepUpAttribute), true)
            || context.ImplementationType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(method => method.IsDefined(typeof(RequiresStepUpAttribute), true)))
        {
            context.Interceptors.TryAdd<ModuleStepUpInterceptor>();
        }
    }
}

/// <summary>
/// Lets a call through only when the caller stepped up to the required level, no longer ago than allowed, and the
/// step-up has not expired; else throws FinGate:StepUpRequired.
/// </summary>
public sealed class ModuleStepUpInterceptor(ICurrentPrincipalAccessor principal) : AbpInterceptor, ITransientDependency
{
    public const string StepUpRequired = "FinGate:StepUpRequired";

    public override async Task InterceptAsync(IAbpMethodInvocation invocation)
    {
        // A method's own attribute wins over its class's.
        var required = invocation.Method.GetCustomAttribute<RequiresStepUpAttribute>(true)
            ?? invocation.TargetObject?.GetType().GetCustomAttribute<RequiresStepUpAttribute>(true);
        if (required is not null && !IsSteppedUp(required)) throw new BusinessException(StepUpRequired);
        await invocation.ProceedAsync();
    }

    private bool IsSteppedUp(RequiresStepUpAttribute required)
    {
        if (principal.Principal is not { } user) return false;
        var until = user.FindFirst(ModuleTokenClaimTypes.StepUpUntil)?.Value;
        // With RequiresStepUp("mfa", 300), claims of mfa and 120 with no until pass. A max age of
        // 600 fails, as does a level other than mfa or a value with a sign or spaces, which
        // NumberStyles.None rejects.
        return user.FindFirst(ModuleTokenClaimTypes.StepUpLevel)?.Value == required.Level
            && long.TryParse(user.FindFirst(ModuleTokenClaimTypes.StepUpMaxAge)?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var maxAge)
            && maxAge <= required.MaxAgeSeconds
            && (until is null || long.TryParse(until, NumberStyles.None, CultureInfo.InvariantCulture, out var expires)
                && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
}
