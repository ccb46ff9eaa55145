/*
 * Captures one finished agent run as an immutable telemetry entry, holding its timings, routing
 * choice, outcome, event and tool counts, and token usage with optional cost.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// A positional record, so instances compare by value. Nullable fields such as
/// ModelPlanningLatencyMs, ReasoningTokens or TokenCostUsd may be absent.
/// DiagnosticsOperationFailedCount defaults to 0, so callers may omit it.
/// </summary>
public record DiagnosticsAgentRunTelemetryRecord(
    long Sequence,
    DateTimeOffset RecordedAtUtc,
    string RunId,
    string? AppId,
    string? SessionId,
    string? UserGoal,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long FullUserVisibleLatencyMs,
    long RecordedActionLatencyMs,
    long? ModelPlanningLatencyMs,
    string? HarnessId,
    string? ProviderId,
    string? ModelId,
    string? RoutedProviderId,
    string? RoutedModelId,
    string? RoutePolicy,
    string? RouteDegradeReason,
    string TerminalStatus,
    string? Error,
    int EventCount,
    int ToolCallCount,
    int ToolCompletedCount,
    int ToolFailedCount,
    int DiagnosticsToolCallCount,
    int PermissionRequestCount,
    int AppActivityCount,
    long InputTokens,
    long OutputTokens,
    long? ReasoningTokens,
    long TotalTokens,
    decimal? TokenCostUsd,
    int DiagnosticsOperationFailedCount = 0);
