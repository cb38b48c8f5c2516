/*
 * Names the claim types that Map writes and that the module-token feature and permission providers
 * read. AuthenticationType reuses the scheme name, so identity checks against it line up with the
 * handler's tickets.
 */
namespace Welrivel.Fingate.ModuleHost.Authentication;

/// <summary>
/// The claim types ModuleTokenAuthenticationHandler.Map writes.
/// </summary>
public static class ModuleTokenClaimTypes
{
    public const string AuthenticationType = ModuleTokenAuthenticationHandler.SchemeName;
    public const string Permission = "fingate.module_permission";
    public const string SubjectType = "fingate.subject_type";
    public const string System = "fingate.system";
    public const string StepUpLevel = "fingate.step_up_level";
    public const string StepUpMaxAge = "fingate.step_up_max_age";
    public const string StepUpUntil = "fingate.step_up_until";
}
