/*
 * Immutable records for a diagnostics test-session preflight: a request listing planned actions
 * and required capabilities, a result holding per-capability decisions and advisories, and a
 * capability invocation.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Every member defaults to null, so a request can be built with no arguments.
/// </summary>
public sealed record DiagnosticsTestSessionPreflightRequest(
    string? SessionId = null,
    string? TargetRoute = null,
    IReadOnlyList<DiagnosticsTestSessionPlanAction>? Actions = null,
    IReadOnlyList<string>? RequiresCapabilities = null);

/// <summary>
/// Telemetry and Error default to null; the other members must be supplied.
/// </summary>
public sealed record DiagnosticsTestSessionPreflightResult(
    bool Succeeded,
    string Decision,
    IReadOnlyList<SystemCapabilityDecision> CapabilityDecisions,
    IReadOnlyList<SystemCapabilityDecision> BlockedCapabilities,
    IReadOnlyList<DiagnosticsAdvisoryEntry> Advisories,
    DiagnosticsTestSessionTelemetry? Telemetry = null,
    string? Error = null);

/// <summary>
/// Only Reason, ErrorCode and Fixture are optional.
/// </summary>
public sealed record SystemCapabilityDecision(
    string Id,
    bool Allowed,
    string Decision,
    SystemCapabilityStatus Status,
    SystemCapabilityProviderKind ProviderKind,
    SystemPromptRisk PromptRisk,
    bool WouldPromptIfReal,
    bool AttendedOnly,
    bool FakeAvailable,
    string? Reason = null,
    string? ErrorCode = null,
    string? Fixture = null);

/// <summary>
/// Only CapabilityId is required; argument values may be null.
/// </summary>
public sealed record SystemCapabilityInvocation(
    string CapabilityId,
    string? Operation = null,
    IReadOnlyDictionary<string, object?>? Arguments = null);
