/*
 * Declares string constants for operation audits: where an operation came from, its status, and
 * who dismissed its message bar.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public static class DiagnosticsOperationSources
{
    public const string Diagnostics = "diagnostics";
    public const string Ai = "ai";
    public const string AiPrimitive = "ai-primitive";
    public const string Automation = "automation";
    public const string Manual = "manual";
    public const string System = "system";
}

public static class DiagnosticsOperationStatuses
{
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    /// <summary>
    /// The member name PartiallySucceeded maps to the shorter value "partial". Raw string
    /// comparisons must use that value, not the member name.
    /// </summary>
    public const string PartiallySucceeded = "partial";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Unverified = "unverified";
}

/// <summary>
/// User is the default dismissedBy argument of IDiagnosticsOperationAuditService.DismissMessageBar.
/// </summary>
public static class DiagnosticsOperationDismissalSources
{
    public const string User = "user";
    public const string System = "system";
    public const string Ai = "ai";
    public const string Diagnostics = "diagnostics";
}
