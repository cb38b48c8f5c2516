// Stand-in for the ABP framework, which the registry does not serve: the ASP.NET Core start, MVC, errors, endpoints and interceptor proxies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog.Context;
using Volo.Abp;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DynamicProxy;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Tracing;
using Volo.Abp.Validation;

namespace Volo.Abp.Autofac
{
    public class AbpAutofacModule : AbpModule;

    /// <summary>Runs the OnRegistered actions for each service and puts a proxy in front of an interface that got interceptors.</summary>
    public sealed class AbpInterceptingServiceProviderFactory : IServiceProviderFactory<IServiceCollection>
    {
        private static readonly ProxyGenerator Generator = new();

        public IServiceCollection CreateBuilder(IServiceCollection services) => services;

        public IServiceProvider CreateServiceProvider(IServiceCollection services)
        {
            var actions = services.GetRegistrationActionList();
            for (var i = 0; i < services.Count; i++)
            {
                var service = services[i];
                if (service.IsKeyedService || service.ImplementationType is not { } implementation) continue;
                var context = new OnServiceRegistredContext(service.ServiceType, implementation, null);
                foreach (var action in actions) action(context);
                // Here only services registered under an interface get a proxy. ABP with Autofac
                // also puts a class proxy in front of other services, which intercepts their
                // virtual methods.
                if (context.Interceptors.Count == 0 || !service.ServiceType.IsInterface || service.ServiceType.IsGenericTypeDefinition) continue;
                var interceptors = context.Interceptors.ToArray();
                services[i] = ServiceDescriptor.Describe(service.ServiceType, provider => Generator.CreateInterfaceProxyWithTarget(
                    service.ServiceType,
                    ActivatorUtilities.CreateInstance(provider, implementation),
                    interceptors.Select(type => (IInterceptor)new CastleInterceptorAdapter((IAbpInterceptor)provider.GetRequiredService(type))).ToArray()),
                    service.Lifetime);
            }
            return services.BuildServiceProvider();
        }
    }

    internal sealed class CastleInterceptorAdapter(IAbpInterceptor interceptor) : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            var call = new CastleMethodInvocation(invocation);
            var intercepted = interceptor.InterceptAsync(call);
            var type = invocation.Method.ReturnType;
            if (type == typeof(Task))
            {
                invocation.ReturnValue = intercepted;
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                invocation.ReturnValue = typeof(CastleInterceptorAdapter).GetMethod(nameof(ResultAsync), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(type.GetGenericArguments()).Invoke(null, [intercepted, call]);
            }
            else
            {
                intercepted.GetAwaiter().GetResult();
                invocation.ReturnValue = call.ReturnValue;
            }
        }

        private static async Task<T> ResultAsync<T>(Task intercepted, CastleMethodInvocation call)
        {
            await intercepted;
            return (T)call.ReturnValue!;
        }
    }

    internal sealed class CastleMethodInvocation(IInvocation invocation) : IAbpMethodInvocation
    {
        private readonly IInvocationProceedInfo proceed = invocation.CaptureProceedInfo();

        public object?[] Arguments => invocation.Arguments;
        public IReadOnlyDictionary<string, object?> ArgumentsDictionary =>
            Method.GetParameters().Select((parameter, i) => (parameter.Name!, invocation.Arguments[i])).ToDictionary();
        public Type[] GenericArguments => invocation.GenericArguments ?? [];
        public object TargetObject => invocation.InvocationTarget ?? invocation.Proxy;
        public MethodInfo Method => invocation.MethodInvocationTarget ?? invocation.Method;
        public object ReturnValue { get; set; } = null!;

        public async Task ProceedAsync()
        {
            proceed.Invoke();
            ReturnValue = invocation.ReturnValue!;
            if (ReturnValue is Task task)
            {
                await task;
                ReturnValue = invocation.Method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task)! : null!;
            }
        }
    }
}

namespace Microsoft.Extensions.Hosting
{
    public static class AbpAutofacHostBuilderExtensions
    {
        /// <summary>
        /// Despite its name, this stub builds the default Microsoft container, not an Autofac one
        /// as ABP's UseAutofac does.
        /// </summary>
        public static IHostBuilder UseAutofac(this IHostBuilder builder) =>
            builder.UseServiceProviderFactory(new Volo.Abp.Autofac.AbpInterceptingServiceProviderFactory());
    }
}

namespace Volo.Abp.AspNetCore.ExceptionHandling
{
    public class AbpExceptionHttpStatusCodeOptions
    {
        public Dictionary<string, HttpStatusCode> ErrorCodeToHttpStatusCodeMappings { get; } = new();
        public void Map(string errorCode, HttpStatusCode statusCode) => ErrorCodeToHttpStatusCodeMappings[errorCode] = statusCode;
    }

    /// <summary>
    /// A mapped error code gets its status, another business error 403, a validation error 400, each with
    /// {"error":{"code","message"}}; any other exception goes on to the application's own handler.
    /// </summary>
    public class AbpExceptionFilter(IOptions<AbpExceptionHttpStatusCodeOptions> options) : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var code = (context.Exception as IHasErrorCode)?.Code;
            var status = context.Exception switch
            {
                _ when code is not null && options.Value.ErrorCodeToHttpStatusCodeMappings.TryGetValue(code, out var mapped) => (int)mapped,
                AbpValidationException => StatusCodes.Status400BadRequest,
                IBusinessException => StatusCodes.Status403Forbidden,
                _ => 0
            };
            // An exception that is not mapped and is neither a validation nor a business error is
            // left unhandled in this stub. ABP's filter answers such exceptions on API controllers
            // itself, with status 500 when nothing maps them.
            if (status == 0) return;
            // Validation errors are folded into the message here, whereas ABP lists them
            // separately in the error body.
            var message = context.Exception is AbpValidationException validation
                ? string.Join(" ", validation.ValidationErrors.Select(error => error.ErrorMessage).Prepend(validation.Message))
                : context.Exception.Message;
            context.Result = new ObjectResult(new { error = new { code, message } }) { StatusCode = status };
            context.ExceptionHandled = true;
        }
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    /// <summary>Controllers of every loaded module, the exception filter, and permissions as authorization policies.</summary>
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            var mvc = context.Services.AddControllers(options => options.Filters.Add<AbpExceptionFilter>());
            foreach (var assembly in context.Services.GetSingletonInstance<IModuleContainer>().Modules.Select(module => module.Assembly).Distinct())
            {
                if (mvc.PartManager.ApplicationParts.OfType<AssemblyPart>().All(part => part.Assembly != assembly))
                    mvc.PartManager.ApplicationParts.Add(new AssemblyPart(assembly));
            }
            context.Services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>());
            context.Services.AddTransient<IAuthorizationHandler, PermissionRequirementHandler>();
        }
    }
}

namespace Volo.Abp.AspNetCore.Serilog
{
    public class AbpAspNetCoreSerilogModule : AbpModule;
}

namespace Microsoft.AspNetCore.Builder
{
    public class EndpointRouteBuilderContext(IEndpointRouteBuilder endpoints, IServiceProvider scopeServiceProvider)
    {
        public IEndpointRouteBuilder Endpoints { get; } = endpoints;
        public IServiceProvider ScopeServiceProvider { get; } = scopeServiceProvider;
    }

    public class AbpEndpointRouterOptions
    {
        public List<Action<EndpointRouteBuilderContext>> EndpointConfigureActions { get; } = new();
    }

    public static class AbpApplicationBuilderExtensions
    {
        public static async Task<IAbpApplicationWithExternalServiceProvider> AddApplicationAsync<TStartupModule>(this WebApplicationBuilder builder)
            where TStartupModule : IAbpModule
        {
            builder.Services.ReplaceConfiguration(builder.Configuration);
            builder.Services.AddObjectAccessor<IApplicationBuilder>();
            return await builder.Services.AddApplicationAsync<TStartupModule>();
        }

        /// <summary>Initializes the modules now and shuts them down when the host stops.</summary>
        public static async Task InitializeApplicationAsync(this WebApplication app)
        {
            app.Services.GetRequiredService<ObjectAccessor<IApplicationBuilder>>().Value = app;
            var application = app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>();
            var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
            lifetime.ApplicationStopping.Register(() => application.ShutdownAsync().GetAwaiter().GetResult());
            lifetime.ApplicationStopped.Register(application.Dispose);
            await application.InitializeAsync(app.Services);
        }

        public static IApplicationBuilder GetApplicationBuilder(this ApplicationInitializationContext context) =>
            context.ServiceProvider.GetRequiredService<IObjectAccessor<IApplicationBuilder>>().Value!;

        public static IApplicationBuilder UseCorrelationId(this IApplicationBuilder app) => app.Use(async (http, next) =>
        {
            var options = http.RequestServices.GetRequiredService<IOptions<AbpCorrelationIdOptions>>().Value;
            var provider = http.RequestServices.GetRequiredService<ICorrelationIdProvider>();
            string id = http.Request.Headers[options.HttpHeaderName].FirstOrDefault() ?? Guid.NewGuid().ToString("N");
            if (options.SetResponseHeader)
            {
                http.Response.OnStarting(() =>
                {
                    http.Response.Headers[options.HttpHeaderName] = id;
                    return Task.CompletedTask;
                });
            }
            using (provider.Change(id)) await next();
        });

        public static IApplicationBuilder UseAbpSerilogEnrichers(this IApplicationBuilder app) => app.Use(async (http, next) =>
        {
            using (LogContext.PushProperty("TenantId", http.RequestServices.GetRequiredService<ICurrentTenant>().Id))
            using (LogContext.PushProperty("UserId", http.User.FindFirst(AbpClaimTypes.UserId)?.Value))
            using (LogContext.PushProperty("CorrelationId", http.RequestServices.GetRequiredService<ICorrelationIdProvider>().Get()))
            {
                await next();
            }
        });

        /// <summary>Maps the controllers, then runs each module's endpoint actions.</summary>
        public static IApplicationBuilder UseConfiguredEndpoints(this IApplicationBuilder app) => app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            using var scope = app.ApplicationServices.CreateScope();
            foreach (var action in app.ApplicationServices.GetRequiredService<IOptions<AbpEndpointRouterOptions>>().Value.EndpointConfigureActions)
            {
                action(new EndpointRouteBuilderContext(endpoints, scope.ServiceProvider));
            }
        });
    }
}
