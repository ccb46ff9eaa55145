/*
 * Immutable records for a diagnostics test session: one carries the options for starting it, the
 * other the session's full state.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Every field is optional and defaults to null, so new DiagnosticsTestSessionStartRequest() is a
/// valid request.
/// </summary>
public sealed record DiagnosticsTestSessionStartRequest(
    string? Mode = null,
    string? PermissionPolicy = null,
    string? CapabilityPolicy = null,
    string? FixtureProfile = null,
    string? RunId = null);

/// <summary>
/// Unlike the request, all strings here are non-nullable, and EndedAtUtc is null when no end time
/// is set.
/// </summary>
public sealed record DiagnosticsTestSessionSnapshot(
    string SessionId,
    string Mode,
    string PermissionPolicy,
    string CapabilityPolicy,
    string FixtureProfile,
    string RunId,
    DateTime StartedAtUtc,
    DateTime? EndedAtUtc,
    IReadOnlyList<SystemCapabilityDescriptor> Capabilities,
    DiagnosticsTestSessionTelemetry Telemetry,
    IReadOnlyList<SystemCapabilityOverride> Overrides);
