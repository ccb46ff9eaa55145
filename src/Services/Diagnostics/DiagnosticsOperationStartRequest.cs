namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Registration parameters for a single diagnostics operation.
/// </summary>
public sealed record DiagnosticsOperationStartRequest(
    string? TaskId = null,
    string? CorrelationId = null,
    string? Source = null,
    string? PromptSummary = null,
    string? TargetRoute = null,
    string? Model = null,
    DiagnosticsOperationTokenUsage? Tokens = null);
