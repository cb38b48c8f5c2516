using System;
using System.Collections.Generic;
using Volo.Abp.Modularity;

namespace Welrivel.Fingate.Modules;

/// <summary>The FinGate modules this program links.</summary>
public sealed class FinGateModuleOptions
{
    public List<FinGateModuleDescriptor> Modules { get; } = new();
}

/// <summary>One FinGate module: its name, the version of the contracts it implements, and whether it serves a session API.</summary>
public sealed record FinGateModuleDescriptor(string Name, Version ContractsVersion, bool HasSessionApi)
{
    /// <summary>The coarse feature that switches the module on for a tenant.</summary>
    public string EnablementFeature => $"{Name}.Enabled";
}

/// <summary>How module instances publish themselves for Core's discovery.</summary>
public static class FinGateInstances
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);

    /// <summary>An instance not heard from for this long is gone.</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(30);

    public static string ServiceOf(FinGateModuleDescriptor module) => "module-" + module.Name.ToLowerInvariant();
}

/// <summary>The readiness report of a module's service.</summary>
public sealed class FinGateModuleHealthReport
{
    public string Status { get; set; } = "";
    public string Module { get; set; } = "";
    public string ContractsVersion { get; set; } = "";
    public Dictionary<string, string> Checks { get; set; } = new();
}

/// <summary>The subject types a module endpoint serves; with <see cref="Sunset"/> (an ISO date) it is deprecated.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ModuleExposureAttribute(params string[] subjectTypes) : Attribute
{
    public string[] SubjectTypes { get; } = subjectTypes;
    public string? Sunset { get; set; }
}

/// <summary>The caller must have stepped up to <see cref="Level"/> at most <see cref="MaxAgeSeconds"/> ago.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequiresStepUpAttribute(string level, int maxAgeSeconds) : Attribute
{
    public string Level { get; } = level;
    public int MaxAgeSeconds { get; } = maxAgeSeconds;
}

public class FinGateModulesAbstractionsModule : AbpModule;
