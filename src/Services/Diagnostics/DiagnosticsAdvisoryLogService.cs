/*
 * Turns appended advisory batches into numbered records kept in memory, and answers filtered,
 * newest-first queries over them. Append flattens a request's entries into records under one lock,
 * merging request-wide facts such as run id, source, user goal and metrics into each one, then
 * drops the oldest records past the bound. Sequence numbers only rise, so a reader can poll with
 * SinceSequence set to the highest number it has seen and receive just the newer records.
 */
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// In-memory advisory ledger: appended entries become numbered records, the oldest leave past the bound.
/// </summary>
public sealed class DiagnosticsAdvisoryLogService : IDiagnosticsAdvisoryLogService
{
    private const int DefaultMaxEntries = 500;
    private const int DefaultQueryLimit = 50;
    private const int MaxQueryLimit = 500;

    private readonly int _maxEntries;
    private readonly object _gate = new();
    private readonly List<DiagnosticsAdvisoryRecord> _records = new();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Starts at 1 and is never reset, not even by Clear.
    /// </summary>
    private long _nextSequence = 1;

    public DiagnosticsAdvisoryLogService(int maxEntries = DefaultMaxEntries, TimeProvider? timeProvider = null)
    {
        // A zero or negative bound still keeps one record.
        _maxEntries = Math.Max(1, maxEntries);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// An entry's own path, run index and route win over the request's; a missing id or time is
    /// filled, and evidence and metrics are never null.
    /// </summary>
    public DiagnosticsAdvisoryAppendResult Append(DiagnosticsAdvisoryAppendRequest request)
    {
        // A null request, a null list and a list holding only nulls all fail.
        var entries = request?.Advisories?.Where(entry => entry is not null).ToArray();
        if (entries is not { Length: > 0 })
        {
            return DiagnosticsAdvisoryAppendResult.Failed("advisories are required");
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        lock (_gate)
        {
            // ToArray runs the Select while the lock is held, so the ++ on the sequence happens
            // under it and one call's records get consecutive numbers. JSON is deep-cloned and
            // tags are copied, so later changes by the caller do not reach stored records. For
            // example, an entry path of " /a " with a request path of "/b" stores "/a", and a
            // blank entry path stores "/b".
            var records = entries.Select(entry => new DiagnosticsAdvisoryRecord(
                Sequence: _nextSequence++,
                Id: Normalize(entry.Id) ?? Guid.NewGuid().ToString("N"),
                TimestampUtc: entry.TimestampUtc?.ToUniversalTime() ?? now,
                RunId: Normalize(request!.RunId),
                Source: Normalize(request.Source) ?? "unknown",
                Path: Normalize(entry.Path) ?? Normalize(request.Path),
                RunIndex: entry.RunIndex ?? request.RunIndex,
                UserGoal: Normalize(request.UserGoal),
                Route: Normalize(entry.Route) ?? Normalize(request.Route),
                Code: Normalize(entry.Code),
                Severity: Normalize(entry.Severity),
                Category: Normalize(entry.Category),
                Scope: Normalize(entry.Scope),
                OperationType: Normalize(entry.OperationType),
                Phase: Normalize(entry.Phase),
                Title: Normalize(entry.Title) ?? Normalize(entry.Code) ?? "Advisory",
                Need: Normalize(entry.Need),
                Recommendation: Normalize(entry.Recommendation),
                SuggestedDiagnosticsContract: entry.SuggestedDiagnosticsContract?.DeepClone(),
                Evidence: entry.Evidence?.DeepClone() ?? new JsonObject(),
                Metrics: request.Metrics?.DeepClone() ?? new JsonObject(),
                Tags: new Dictionary<string, string>(entry.Tags ?? new Dictionary<string, string>(), StringComparer.Ordinal))).ToArray();
            _records.AddRange(records);
            if (_records.Count > _maxEntries)
            {
                // With a bound of 500 and 498 records stored, appending 5 removes the 3 oldest. A
                // single batch larger than the bound is returned whole, though only its newest
                // part stays stored.
                _records.RemoveRange(0, _records.Count - _maxEntries);
            }

            return new DiagnosticsAdvisoryAppendResult(true, records.Length, records);
        }
    }

    /// <summary>
    /// Newest first; a missing limit gives 50, clamped to 1..500.
    /// </summary>
    public DiagnosticsAdvisoryQueryResult Query(DiagnosticsAdvisoryQueryRequest request)
    {
        request ??= new DiagnosticsAdvisoryQueryRequest();
        // For example, no limit gives 50, 0 gives 1 and 1000 gives 500.
        var limit = Math.Clamp(request.Limit ?? DefaultQueryLimit, 1, MaxQueryLimit);
        (string? Value, Func<DiagnosticsAdvisoryRecord, string?> Field)[] filters =
        [
            (request.RunId, record => record.RunId),
            (request.Source, record => record.Source),
            (request.Path, record => record.Path),
            (request.Code, record => record.Code),
            (request.Severity, record => record.Severity),
            (request.Category, record => record.Category),
            (request.Scope, record => record.Scope),
            (request.Route, record => record.Route),
        ];

        lock (_gate)
        {
            // SinceSequence is exclusive. A blank filter is skipped, and a record whose field is
            // null never matches a non-blank filter.
            var rows = _records
                .Where(record => record.Sequence > (request.SinceSequence ?? 0))
                .Where(record => filters.All(filter => string.IsNullOrWhiteSpace(filter.Value)
                    || string.Equals(filter.Field(record), filter.Value.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(record => record.Sequence)
                .Take(limit)
                .ToArray();
            return new DiagnosticsAdvisoryQueryResult(true, rows, _records.Count);
        }
    }

    /// <summary>
    /// Sequence numbers keep rising after a clear.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _records.Clear();
        }
    }

    /// <summary>
    /// Blank or whitespace text becomes null, so the ?? fallbacks in Append take over; anything
    /// else is trimmed.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
