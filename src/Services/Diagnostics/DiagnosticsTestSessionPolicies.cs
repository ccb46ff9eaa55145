/*
 * Declares string constants for diagnostics test sessions: the session mode, the permission policy
 * and the capability policy.
 */
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

public static class DiagnosticsTestSessionModes
{
    public const string UnattendedSafe = "unattended-safe";
    public const string UnattendedPreauthorized = "unattended-preauthorized";
    public const string AttendedReal = "attended-real";
    public const string UnsupportedUnattended = "unsupported-unattended";
}

public static class DiagnosticsTestSessionPermissionPolicies
{
    /// <summary>
    /// These values are camelCase, while the session modes use hyphenated lower case. Any check on
    /// raw strings must match each form exactly as written here.
    /// </summary>
    public const string NoPrompt = "noPrompt";
    public const string PreauthorizedOnly = "preauthorizedOnly";
    public const string AllowPromptWhenAttended = "allowPromptWhenAttended";
}

public static class DiagnosticsTestSessionCapabilityPolicies
{
    public const string FakeWhenAvailable = "fakeWhenAvailable";
    public const string RealWhenGrantedOtherwiseFailFast = "realWhenGrantedOtherwiseFailFast";
    public const string PreferReal = "preferReal";
}
