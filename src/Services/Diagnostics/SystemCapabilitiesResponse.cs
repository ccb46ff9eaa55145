/*
 * Immutable record bundling a platform, a session id and capability descriptors, with optional
 * telemetry that defaults to null.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public sealed record SystemCapabilitiesResponse(
    string Platform,
    string SessionId,
    IReadOnlyList<SystemCapabilityDescriptor> Capabilities,
    DiagnosticsTestSessionTelemetry? Telemetry = null);
