/*
 * Builds a capture by reading the system info, perf monitor and log collector in turn, and keeps
 * the last 20 captures in a queue under one lock. It serializes a capture as indented JSON with
 * web defaults, which write camelCase names. The three reads happen outside the lock, each at its
 * own moment.
 */
using System.Text.Json;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Takes captures from the system info, perf monitor and log collector and keeps the recent ones.
/// </summary>
public sealed class DiagnosticsCaptureService : IDiagnosticsCaptureService
{
    /// <summary>
    /// The 21st capture pushes out the oldest.
    /// </summary>
    private const int MaxHistory = 20;
    private const int MaxLogsPerCapture = 200;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ISystemInfoService _systemInfo;
    private readonly IPerfMonitorService _perfMonitor;
    private readonly ILogCollectorService _logCollector;
    private readonly object _gate = new();
    private readonly Queue<DiagnosticsCapture> _history = new();

    public DiagnosticsCaptureService(ISystemInfoService systemInfo, IPerfMonitorService perfMonitor, ILogCollectorService logCollector)
    {
        _systemInfo = systemInfo;
        _perfMonitor = perfMonitor;
        _logCollector = logCollector;
    }

    /// <summary>
    /// Holds the newest 200 log entries.
    /// </summary>
    public Task<DiagnosticsCapture> CaptureAsync()
    {
        // The id is 32 hex digits without hyphens, and the time comes from the system clock.
        var capture = new DiagnosticsCapture(
            Guid.NewGuid().ToString("N"),
            DateTime.UtcNow,
            _systemInfo.GetSnapshot(),
            _perfMonitor.GetSnapshot(),
            _logCollector.GetLogs().TakeLast(MaxLogsPerCapture).ToArray());
        lock (_gate)
        {
            _history.Enqueue(capture);
            if (_history.Count > MaxHistory)
            {
                _history.Dequeue();
            }
        }

        // All the work is synchronous, so the task is already complete when it is returned.
        return Task.FromResult(capture);
    }

    /// <summary>
    /// Oldest first.
    /// </summary>
    public IReadOnlyList<DiagnosticsCapture> GetHistory()
    {
        lock (_gate)
        {
            return _history.ToArray();
        }
    }

    public Task<string> ExportAsJsonAsync(DiagnosticsCapture capture) =>
        Task.FromResult(JsonSerializer.Serialize(capture, JsonOptions));
}
