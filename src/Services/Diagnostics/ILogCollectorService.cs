/*
 * Declares the log collector contract. Log records a severity and message with an optional source
 * and stack trace. GetLogs takes an optional minimum severity and search text, and OnLogAdded
 * reports each entry that is added.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

public interface ILogCollectorService
{
    void Log(LogSeverity severity, string message, string? source = null, string? stackTrace = null);

    IReadOnlyList<LogEntry> GetLogs(LogSeverity? minSeverity = null, string? searchText = null);

    void Clear();

    int Count { get; }

    event Action<LogEntry>? OnLogAdded;
}
