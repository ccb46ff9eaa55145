using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Numeric usage summary reported by an AI runtime for one operation.
/// </summary>
public sealed record DiagnosticsOperationTokenUsage(
    int? InputTokens = null,
    int? OutputTokens = null,
    int? ReasoningTokens = null,
    int? TotalTokens = null,
    int? CachedInputTokens = null,
    decimal? EstimatedCost = null,
    int? ModelRoundCount = null);

/// <summary>
/// A minimal, diagnostics-oriented history of one browser control action within an operation.
/// </summary>
/// <param name="Id">Stable action identifier assigned by the caller.</param>
/// <param name="Index">One-based action index within its operation.</param>
/// <param name="ActionType">Browser action type name, for example <c>click</c> or <c>focus</c>.</param>
/// <param name="TargetKind">Semantic target kind, for example <c>recording</c> or <c>sidebar</c>.</param>
/// <param name="Summary">Short human-readable action summary.</param>
/// <param name="Succeeded">Whether the action completed successfully.</param>
/// <param name="Error">Bounded error text, when the action failed or was skipped.</param>
/// <param name="Observation">Small structured JSON observation returned by the diagnostics driver.</param>
/// <param name="Timing">Small structured JSON timing facts returned by the diagnostics driver.</param>
/// <param name="Endpoint">Numeric LLM endpoint id, for example <c>llm:0</c> or <c>llm:1</c>.</param>
/// <param name="DurationMs">Measured action duration in milliseconds, when available.</param>
/// <param name="RetryCount">Number of retry attempts recorded for the action.</param>
/// <param name="Skipped">Whether the action was skipped instead of executed.</param>
public sealed record DiagnosticsOperationAuditStep(
    string Id,
    int Index,
    string ActionType,
    string? TargetKind = null,
    string? Summary = null,
    bool Succeeded = true,
    string? Error = null,
    JsonNode? Observation = null,
    JsonNode? Timing = null,
    string? Endpoint = null,
    double? DurationMs = null,
    int RetryCount = 0,
    bool Skipped = false);
