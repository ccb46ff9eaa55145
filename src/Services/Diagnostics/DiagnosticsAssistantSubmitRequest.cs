namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Runtime request passed from a diagnostics-command UI to the central diagnostics assistant.
/// </summary>
public sealed record DiagnosticsAssistantSubmitRequest(
    string? Text = null,
    string? Mode = null,
    int? CancelTimeoutMs = null,
    string? PreferredProviderId = null,
    string? PreferredModelId = null,
    string? RoutePolicy = null,
    string? RouteSessionId = null,
    bool ForceDiagnosticsOperator = false,
    bool UsePathCache = true,
    bool RequireRuntimeAttestation = false);
