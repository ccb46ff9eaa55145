namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One navigation from BeginNavigation to EndNavigation of the same path.
/// </summary>
public record NavEvent(string Path, DateTime StartedAtUtc, DateTime EndedAtUtc, double DurationMs);

/// <summary>
/// A navigation that took longer than BudgetMs.
/// </summary>
public record JankEvent(string Path, DateTime OccurredAtUtc, double DurationMs, double BudgetMs);

/// <summary>
/// Render, navigation and event-counter figures at one moment.
/// </summary>
public record PerfSnapshot(
    DateTime CapturedAtUtc,
    string CurrentPath,
    DateTime LastRenderUtc,
    NavEvent? LastNavigation,
    IReadOnlyDictionary<string, long> EventCounts,
    IReadOnlyList<NavEvent> RecentNavigations,
    IReadOnlyList<JankEvent> RecentJanks);
