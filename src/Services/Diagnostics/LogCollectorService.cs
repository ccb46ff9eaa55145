namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Keeps the newest log entries in memory, up to a fixed bound.
/// </summary>
public sealed class LogCollectorService : ILogCollectorService
{
    private const int DefaultMaxEntries = 2000;

    private readonly int _maxEntries;
    private readonly object _gate = new();
    private readonly Queue<LogEntry> _entries = new();

    public LogCollectorService(int maxEntries = DefaultMaxEntries)
    {
        _maxEntries = Math.Max(1, maxEntries);
    }

    public event Action<LogEntry>? OnLogAdded;

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    public void Log(LogSeverity severity, string message, string? source = null, string? stackTrace = null)
    {
        var entry = new LogEntry(DateTime.UtcNow, severity, message ?? "", source, stackTrace);
        lock (_gate)
        {
            _entries.Enqueue(entry);
            // The oldest entries leave first.
            while (_entries.Count > _maxEntries)
            {
                _entries.Dequeue();
            }
        }

        // Raised outside the lock, so a subscriber may log again.
        OnLogAdded?.Invoke(entry);
    }

    /// <summary>
    /// Oldest first. The search text is found in the message or the source, ignoring case.
    /// </summary>
    public IReadOnlyList<LogEntry> GetLogs(LogSeverity? minSeverity = null, string? searchText = null)
    {
        lock (_gate)
        {
            return _entries
                .Where(entry => minSeverity is null || entry.Severity >= minSeverity)
                .Where(entry => string.IsNullOrEmpty(searchText)
                    || entry.Message.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                    || (entry.Source?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToArray();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }
}
