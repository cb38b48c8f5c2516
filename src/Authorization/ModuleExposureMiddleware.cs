using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.Modules;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Welrivel.Fingate.ModuleHost.Authorization;

/// <summary>
/// A module token reaches only endpoints whose <see cref="ModuleExposureAttribute"/> names its subject type; any
/// other endpoint answers 404 to it. Deprecated endpoints say so in their headers. Other requests pass untouched.
/// </summary>
public sealed class ModuleExposureMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        if (context.User.Identity?.AuthenticationType != ModuleTokenClaimTypes.AuthenticationType) return next(context);
        var exposure = context.GetEndpoint()?.Metadata.GetMetadata<ModuleExposureAttribute>();
        var subjectType = context.User.FindFirst(ModuleTokenClaimTypes.SubjectType)?.Value;
        if (exposure is null || !exposure.SubjectTypes.Contains(subjectType))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        }

        if (exposure.Sunset is not null && TryParseSunset(exposure.Sunset, out var sunset))
        {
            context.Response.Headers["Deprecation"] = "true";
            context.Response.Headers["Sunset"] = sunset.ToString("R", CultureInfo.InvariantCulture);
        }
        return next(context);
    }

    /// <summary>Stops startup naming each endpoint whose Sunset is no ISO date or has been reached.</summary>
    public static void CheckDeprecations(EndpointDataSource endpoints)
    {
        var now = DateTimeOffset.UtcNow;
        var failed = endpoints.Endpoints
            .Where(endpoint => endpoint.Metadata.GetMetadata<ModuleExposureAttribute>()?.Sunset is { } sunset
                && (!TryParseSunset(sunset, out var date) || date <= now))
            .Select(endpoint => endpoint.DisplayName)
            .ToList();
        if (failed.Count > 0)
        {
            throw new InvalidOperationException(
                $"These endpoints have a Sunset that is no date (yyyy-MM-dd) or has been reached: {string.Join(", ", failed)}.");
        }
    }

    private static bool TryParseSunset(string value, out DateTimeOffset sunset) => DateTimeOffset.TryParseExact(
        value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out sunset);
}
