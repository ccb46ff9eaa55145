/*
 * Immutable records holding a point-in-time view of one model's routing capabilities, costs,
 * cooldown state and health counters, with its recent latency measurements nested as a list of
 * sample records.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Record equality compares RecentLatencySamples by list reference rather than by its contents, so
/// two snapshots with equal samples in separate lists are unequal.
/// </summary>
public record DiagnosticsModelRoutingModelSnapshot(
    string ProviderId,
    string ModelId,
    string? DisplayName,
    string SpeedClass,
    bool IsLocal,
    bool SupportsToolCalling,
    bool SupportsVision,
    bool SupportsStreaming,
    int? MaxInputTokens,
    int? ContextWindow,
    decimal? InputCostPerMTok,
    decimal? OutputCostPerMTok,
    bool IsCoolingDown,
    DateTimeOffset? CooldownUntilUtc,
    double? CooldownRemainingMs,
    int ConsecutiveFailures,
    double? ObservedLatencyMs,
    int SuccessCount,
    DateTimeOffset? LastSuccessAtUtc,
    DateTimeOffset? LastFailureAtUtc,
    IReadOnlyList<DiagnosticsModelRoutingLatencySample> RecentLatencySamples,
    bool InCatalog);

/// <summary>
/// One latency measurement in milliseconds, paired with the time it was recorded.
/// </summary>
public record DiagnosticsModelRoutingLatencySample(
    DateTimeOffset RecordedAtUtc,
    double LatencyMs);
