/*
 * Carries one agent run's telemetry as an immutable positional record: start and end times,
 * latencies, provider and model routing, final status and error, event and tool counters, and
 * token usage with an optional cost, where nullable fields allow a value to be absent.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// As a record, two instances are equal only when every parameter matches, and
/// DiagnosticsOperationFailedCount defaults to zero when a caller omits it.
/// </summary>
public record DiagnosticsAgentRunTelemetryAppendRequest(
    string RunId,
    string AppId,
    string SessionId,
    string UserGoal,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long FullUserVisibleLatencyMs,
    long RecordedActionLatencyMs,
    long? ModelPlanningLatencyMs,
    string HarnessId,
    string ProviderId,
    string ModelId,
    string RoutedProviderId,
    string RoutedModelId,
    string RoutePolicy,
    string RouteDegradeReason,
    string TerminalStatus,
    string Error,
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
