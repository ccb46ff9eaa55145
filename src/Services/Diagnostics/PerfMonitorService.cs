/*
 * Records navigation timings, render times and named event counts for the running app, guarded by
 * one lock. BeginNavigation stamps a start time for a path, and EndNavigation of the same path
 * turns it into a NavEvent, adding a JankEvent when it ran over the budget. The shared Enqueue
 * helper caps both recent lists. GetSnapshot copies everything into a PerfSnapshot, which
 * ExportPackage serializes, and every timestamp comes from the injected TimeProvider.
 */
using System.Text.Json;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Render, navigation and event-counter figures kept in memory; recent navigations and janks are
/// bounded.
/// </summary>
public sealed class PerfMonitorService : IPerfMonitorService
{
    /// <summary>
    /// A navigation slower than this budget is a jank.
    /// </summary>
    private const double JankBudgetMs = 250;
    /// <summary>
    /// Cap on each of the recent navigation and jank queues, so adding the 51st entry evicts the
    /// oldest.
    /// </summary>
    private const int MaxRecentEvents = 50;

    private readonly object _gate = new();
    /// <summary>
    /// Start times of navigations not yet ended, keyed by exact path; ordinal keys keep paths that
    /// differ only in case apart.
    /// </summary>
    private readonly Dictionary<string, DateTime> _pendingNavigations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _eventCounts = new(StringComparer.Ordinal);
    private readonly Queue<NavEvent> _navEvents = new();
    private readonly Queue<JankEvent> _janks = new();
    private readonly TimeProvider _timeProvider;

    public PerfMonitorService(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string CurrentPath { get; private set; } = "/";

    public DateTime LastRenderUtc { get; private set; }

    /// <summary>
    /// Null until the first navigation ends.
    /// </summary>
    public NavEvent? LastNavigation { get; private set; }

    public void NotifyRender() => LastRenderUtc = UtcNow;

    public void SetCurrentPath(string path) => CurrentPath = path;

    public void BeginNavigation(string path)
    {
        lock (_gate)
        {
            // A second BeginNavigation for the same path before its end overwrites the start, so
            // the timing restarts.
            _pendingNavigations[path] = UtcNow;
        }
    }

    /// <summary>
    /// Ends the navigation begun for the same path; without one there is nothing to time.
    /// </summary>
    public void EndNavigation(string path)
    {
        // Read before taking the lock, so time spent waiting for the lock is not added to the
        // duration.
        var endedAt = UtcNow;
        lock (_gate)
        {
            if (!_pendingNavigations.Remove(path, out var startedAt))
            {
                return;
            }

            var navigation = new NavEvent(path, startedAt, endedAt, (endedAt - startedAt).TotalMilliseconds);
            Enqueue(_navEvents, navigation);
            LastNavigation = navigation;
            // The test is strictly greater: a navigation from 0 ms to 300 ms is a jank with budget
            // 250, and one of exactly 250 ms is not.
            if (navigation.DurationMs > JankBudgetMs)
            {
                Enqueue(_janks, new JankEvent(path, endedAt, navigation.DurationMs, JankBudgetMs));
            }
        }
    }

    public void IncrementEvent(string name)
    {
        lock (_gate)
        {
            // A new name reads 0 and stores 1.
            _eventCounts[name] = _eventCounts.GetValueOrDefault(name) + 1;
        }
    }

    public PerfSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // The counts and queues are copied, so the snapshot does not change as later events
            // arrive.
            return new PerfSnapshot(
                UtcNow,
                CurrentPath,
                LastRenderUtc,
                LastNavigation,
                new Dictionary<string, long>(_eventCounts, StringComparer.Ordinal),
                _navEvents.ToArray(),
                _janks.ToArray());
        }
    }

    /// <summary>
    /// The snapshot, which holds the recent navigations and janks, as camelCase JSON.
    /// </summary>
    public string ExportPackage() => JsonSerializer.Serialize(GetSnapshot(), new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public IReadOnlyList<JankEvent> GetRecentJanks()
    {
        lock (_gate)
        {
            return _janks.ToArray();
        }
    }

    public IReadOnlyList<NavEvent> GetRecentNavEvents()
    {
        lock (_gate)
        {
            return _navEvents.ToArray();
        }
    }

    private DateTime UtcNow => _timeProvider.GetUtcNow().UtcDateTime;

    private static void Enqueue<T>(Queue<T> queue, T item)
    {
        queue.Enqueue(item);
        if (queue.Count > MaxRecentEvents)
        {
            queue.Dequeue();
        }
    }
}
