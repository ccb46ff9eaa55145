namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Context passed to a capability preflight: the diagnostics session snapshot
/// and the platform name.
/// </summary>
public sealed record SystemCapabilityContext(
    DiagnosticsTestSessionSnapshot Session,
    string Platform);
