namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Operation facts a caller may attach to a virtual input request, so its audit record joins the
/// caller's task; what is left out is filled by the endpoint.
/// </summary>
public sealed record DiagnosticsOperationRequestMetadata(
    string? TaskId = null,
    string? CorrelationId = null,
    string? Source = null,
    string? PromptSummary = null,
    string? TargetRoute = null,
    string? Model = null,
    DiagnosticsOperationTokenUsage? Tokens = null);
