namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// System, performance and log state taken together at one moment.
/// </summary>
public record DiagnosticsCapture(
    string Id,
    DateTime CapturedAtUtc,
    SystemInfoSnapshot System,
    PerfSnapshot Perf,
    IReadOnlyList<LogEntry> Logs);
