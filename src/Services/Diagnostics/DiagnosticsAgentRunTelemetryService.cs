/*
 * Keeps a bounded, in-memory list of orchestration run summaries behind a single lock. Append
 * cleans up each request: negative counts and latencies become zero, text is trimmed with blanks
 * turned into null, and times are converted to UTC. It then stamps the record with the next
 * sequence number and the current time, stores it, and drops the oldest records beyond the cap.
 * Query filters the stored list inside the same lock by app, session, provider, model, run and
 * sequence, and returns the newest matches up to a clamped limit. Clear empties the list but
 * leaves the sequence counter running, so sequence numbers are not reused.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Append-only in-memory summaries for Diagnostics-Agent orchestration runs.
/// </summary>
public sealed class DiagnosticsAgentRunTelemetryService : IDiagnosticsAgentRunTelemetryService
{
    private const int DefaultMaxEntries = 300;
    private const int DefaultQueryLimit = 12;
    private const int MaxQueryLimit = 200;

    private readonly int _maxEntries;
    private readonly object _gate = new();
    private readonly List<DiagnosticsAgentRunTelemetryRecord> _records = new();
    /// <summary>
    /// Starts at 1 and only grows, always under the lock, so each record gets a distinct Sequence
    /// that rises in insertion order, which SinceSequence queries rely on.
    /// </summary>
    private long _nextSequence = 1;

    /// <summary>
    /// Creates telemetry storage for a bounded number of run summaries.
    /// </summary>
    public DiagnosticsAgentRunTelemetryService(int maxEntries = DefaultMaxEntries)
    {
        // A cap of zero or less becomes 1, so the store always keeps at least the latest record.
        _maxEntries = Math.Max(1, maxEntries);
    }

    /// <inheritdoc />
    public DiagnosticsAgentRunTelemetryRecord Append(
        DiagnosticsAgentRunTelemetryAppendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (_gate)
        {
            var inputTokens = Math.Max(0, request.InputTokens);
            var outputTokens = Math.Max(0, request.OutputTokens);
            // A missing reasoning count stays null rather than becoming zero, so a record can tell
            // "not reported" apart from "none used".
            var reasoningTokens = request.ReasoningTokens is long value
                ? Math.Max(0, value)
                : (long?)null;
            // A positive TotalTokens from the request is kept as is; otherwise it is derived. For
            // example, TotalTokens 0 with input 100, output 40 and no reasoning count gives 140,
            // and an input of -5 counts as 0.
            var totalTokens = request.TotalTokens > 0
                ? request.TotalTokens
                : inputTokens + outputTokens + reasoningTokens.GetValueOrDefault();

            // The record is built and added under the same lock that hands out the sequence, so
            // list order and sequence order always agree. A blank RoutePolicy is stored as
            // "Balanced".
            var record = new DiagnosticsAgentRunTelemetryRecord(
                Sequence: _nextSequence++,
                RecordedAtUtc: DateTimeOffset.UtcNow,
                RunId: NullIfWhiteSpace(request.RunId),
                AppId: NullIfWhiteSpace(request.AppId),
                SessionId: NullIfWhiteSpace(request.SessionId),
                UserGoal: NullIfWhiteSpace(request.UserGoal),
                StartedAtUtc: request.StartedAtUtc.ToUniversalTime(),
                CompletedAtUtc: request.CompletedAtUtc.ToUniversalTime(),
                FullUserVisibleLatencyMs: Math.Max(0, request.FullUserVisibleLatencyMs),
                RecordedActionLatencyMs: Math.Max(0, request.RecordedActionLatencyMs),
                ModelPlanningLatencyMs: request.ModelPlanningLatencyMs is long latency
                    ? Math.Max(0, latency)
                    : null,
                HarnessId: NullIfWhiteSpace(request.HarnessId),
                ProviderId: NullIfWhiteSpace(request.ProviderId),
                ModelId: NullIfWhiteSpace(request.ModelId),
                RoutedProviderId: NullIfWhiteSpace(request.RoutedProviderId),
                RoutedModelId: NullIfWhiteSpace(request.RoutedModelId),
                RoutePolicy: NullIfWhiteSpace(request.RoutePolicy) ?? "Balanced",
                RouteDegradeReason: NullIfWhiteSpace(request.RouteDegradeReason),
                TerminalStatus: NullIfWhiteSpace(request.TerminalStatus),
                Error: NullIfWhiteSpace(request.Error),
                EventCount: Math.Max(0, request.EventCount),
                ToolCallCount: Math.Max(0, request.ToolCallCount),
                ToolCompletedCount: Math.Max(0, request.ToolCompletedCount),
                ToolFailedCount: Math.Max(0, request.ToolFailedCount),
                DiagnosticsToolCallCount: Math.Max(0, request.DiagnosticsToolCallCount),
                PermissionRequestCount: Math.Max(0, request.PermissionRequestCount),
                AppActivityCount: Math.Max(0, request.AppActivityCount),
                InputTokens: inputTokens,
                OutputTokens: outputTokens,
                ReasoningTokens: reasoningTokens,
                TotalTokens: Math.Max(0, totalTokens),
                TokenCostUsd: request.TokenCostUsd is decimal cost
                    ? Math.Max(0, cost)
                    : null,
                DiagnosticsOperationFailedCount: Math.Max(
                    0,
                    request.DiagnosticsOperationFailedCount));

            _records.Add(record);
            // Trimming runs after the add, so with a cap of 300, the 301st append removes the
            // single oldest record.
            TrimLocked();
            return record;
        }
    }

    /// <inheritdoc />
    public DiagnosticsAgentRunTelemetryQueryResult Query(
        DiagnosticsAgentRunTelemetryQueryRequest? request)
    {
        request ??= new DiagnosticsAgentRunTelemetryQueryRequest();
        // A missing limit becomes 12, and any limit is kept between 1 and 200, so 0 gives 1 and
        // 500 gives 200.
        var limit = Math.Clamp(request.Limit ?? DefaultQueryLimit, 1, MaxQueryLimit);

        lock (_gate)
        {
            // The filters are deferred and only run when ToArray enumerates them inside the lock,
            // so Append and Clear cannot change the list mid-enumeration.
            IEnumerable<DiagnosticsAgentRunTelemetryRecord> query =
                _records.AsEnumerable();
            query = FilterEquals(query, request.AppId, static record => record.AppId);
            query = FilterEquals(query, request.SessionId, static record => record.SessionId);
            // A provider filter matches either the requested or the routed provider id, ignoring
            // case; the model filter works the same way.
            query = FilterWhere(
                query,
                request.ProviderId,
                record => MatchesAny(record.ProviderId, record.RoutedProviderId, request.ProviderId));
            query = FilterWhere(
                query,
                request.ModelId,
                record => MatchesAny(record.ModelId, record.RoutedModelId, request.ModelId));
            query = FilterEquals(query, request.RunId, static record => record.RunId);
            // SinceSequence is exclusive: a value of 10 returns records numbered 11 and up.
            if (request.SinceSequence is long sinceSequence)
            {
                query = query.Where(record => record.Sequence > sinceSequence);
            }

            // Ordering happens before Take, so the limit keeps the newest matches, not the oldest.
            var rows = query
                .OrderByDescending(static record => record.Sequence)
                .Take(limit)
                .ToArray();

            // TotalStored counts every stored record, not just those that matched the filters
            // or fit within the limit.
            return new DiagnosticsAgentRunTelemetryQueryResult(
                Succeeded: true,
                Records: rows,
                TotalStored: _records.Count);
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_gate)
        {
            _records.Clear();
        }
    }

    /// <summary>
    /// Must be called with _gate held. Because records are appended in sequence order, removing
    /// from index 0 drops the oldest ones.
    /// </summary>
    private void TrimLocked()
    {
        if (_records.Count <= _maxEntries)
        {
            return;
        }

        _records.RemoveRange(0, _records.Count - _maxEntries);
    }

    private static IEnumerable<DiagnosticsAgentRunTelemetryRecord> FilterEquals(
        IEnumerable<DiagnosticsAgentRunTelemetryRecord> source,
        string? value,
        Func<DiagnosticsAgentRunTelemetryRecord, string?> selector)
    {
        // A blank filter value disables the filter. Otherwise the trimmed value is compared
        // ignoring case against the stored field, which Append already trimmed.
        return string.IsNullOrWhiteSpace(value)
            ? source
            : source.Where(record => string.Equals(
                selector(record),
                value.Trim(),
                StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<DiagnosticsAgentRunTelemetryRecord> FilterWhere(
        IEnumerable<DiagnosticsAgentRunTelemetryRecord> source,
        string? value,
        Func<DiagnosticsAgentRunTelemetryRecord, bool> predicate)
    {
        return string.IsNullOrWhiteSpace(value) ? source : source.Where(predicate);
    }

    private static bool MatchesAny(string? first, string? second, string? value)
    {
        // Returns false for a blank value; FilterWhere never calls it in that case, because blank
        // filters are skipped first.
        return !string.IsNullOrWhiteSpace(value)
            && (string.Equals(first, value.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(second, value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gives every optional text field one empty form, null, so the equality filters never have to
    /// tell "" apart from a missing value.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
