/*
 * Immutable records for the inputs and outcomes of diagnostics test session operations: start and
 * end results, a capability-configuration request with its per-capability overrides and its
 * result, and a plan action description.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Session and Error default to null, so a failure can be built from Succeeded and Error alone, and
/// a success from Succeeded and Session.
/// </summary>
public sealed record DiagnosticsTestSessionStartResult(
    bool Succeeded,
    DiagnosticsTestSessionSnapshot? Session = null,
    string? Error = null);

public sealed record DiagnosticsTestSessionEndResult(
    bool Succeeded,
    DiagnosticsTestSessionSnapshot? Session = null,
    string? Error = null);

public sealed record SystemCapabilityOverride(
    string Capability,
    SystemCapabilityProviderKind ProviderKind,
    string? Fixture = null);

/// <summary>
/// Every parameter has a null default, so a request can be built with no arguments.
/// </summary>
public sealed record DiagnosticsTestSessionConfigureCapabilitiesRequest(
    string? SessionId = null,
    IReadOnlyList<SystemCapabilityOverride>? Overrides = null);

public sealed record DiagnosticsTestSessionConfigureCapabilitiesResult(
    bool Succeeded,
    DiagnosticsTestSessionSnapshot? Session = null,
    IReadOnlyList<SystemCapabilityDecision>? Decisions = null,
    IReadOnlyList<DiagnosticsAdvisoryEntry>? Advisories = null,
    string? Error = null);

/// <summary>
/// Every field is nullable with a null default, so an action sets only what it needs. ProviderKind
/// is a plain string here, not the SystemCapabilityProviderKind type used by
/// SystemCapabilityOverride. Metadata holds free-form JSON.
/// </summary>
public sealed record DiagnosticsTestSessionPlanAction(
    string? Kind = null,
    string? Name = null,
    IReadOnlyList<string>? RequiresCapabilities = null,
    string? PromptRisk = null,
    bool? AttendedOnly = null,
    string? ProviderKind = null,
    JsonObject? Metadata = null);
