/*
 * Records the outcome of diagnostics operations in a bounded in-memory history and mirrors each
 * outcome to an optional notification center and an optional advisory log. A caller first calls
 * Start to get a run value with normalized ids and redacted text, then passes that run to
 * CompleteAsync. CompleteAsync normalizes the status and steps, publishes a notification, stores
 * the record and appends an advisory entry. GetSnapshot, DismissMessageBar and MarkRead read or
 * update the stored records under one lock, and read state flows both ways with the notification
 * center. Changed is raised after the lock is released.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Core.Services.Diagnostics;

public sealed class DiagnosticsOperationAuditService : IDiagnosticsOperationAuditService, IDisposable
{
    /// <summary>
    /// Matches a secret-like key, a colon or equals sign, and a value that runs up to whitespace, a
    /// comma, a semicolon or a quote; Redact keeps the key and separator, so "api_key=abc123"
    /// becomes "api_key=[redacted]".
    /// </summary>
    private static readonly Regex SecretAssignmentPattern = new(
        "(?<key>(?:api[-_\\s]?key|access[-_\\s]?token|refresh[-_\\s]?token|token|bearer|password|secret|client[-_\\s]?secret))(?<sep>\\s*[:=]\\s*)(?<value>[^\\s,;\"']+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs before SecretAssignmentPattern, so "Authorization: Bearer abc.def" becomes
    /// "Authorization: Bearer [redacted]"; that output has no separator after "Bearer", so the
    /// second pattern leaves it alone.
    /// </summary>
    private static readonly Regex BearerPattern = new(
        "bearer\\s+[a-z0-9._~+/=-]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private const int DefaultHistoryLimit = 100;
    /// <summary>
    /// Caps both the snapshot size and the stored history, because TrimLocked cuts the list back to
    /// this count.
    /// </summary>
    private const int MaxHistoryLimit = 500;
    /// <summary>
    /// Tags published notifications and is also the filter HandleNotificationCenterChanged uses to
    /// find this service's notifications.
    /// </summary>
    private const string NotificationSource = "ai.diagnostics";
    private const string DetailsObjectId = "global.ai-operation.messageBar.details";
    private const string CloseObjectId = "global.ai-operation.messageBar.close";

    /// <summary>
    /// Guards _records and _activeMessageBarRecordId; notification-center calls and Changed are
    /// made only after it is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in insertion order, oldest first, which is why TrimLocked removes from the front.
    /// </summary>
    private readonly List<DiagnosticsOperationAuditRecord> _records = new();
    private readonly IBrinoRexNotificationCenter? _notificationCenter;
    private readonly IDiagnosticsAdvisoryLogService? _advisoryLog;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Id of the record whose message bar is active, or null when there is none; it is cleared
    /// whenever that bar is hidden or dismissed.
    /// </summary>
    private string? _activeMessageBarRecordId;
    /// <summary>
    /// Set while this service raises Changed from a notification-center change, so a nested center
    /// change during that call does not re-enter the handler.
    /// </summary>
    private bool _reconcilingNotifications;
    private bool _disposed;

    /// <summary>
    /// Both collaborators are optional: without a notification center, records get a null
    /// NotificationId, and without an advisory log nothing is appended. The Changed subscription
    /// made here is removed in Dispose.
    /// </summary>
    public DiagnosticsOperationAuditService(
        IBrinoRexNotificationCenter? notificationCenter = null,
        IDiagnosticsAdvisoryLogService? advisoryLog = null,
        TimeProvider? timeProvider = null)
    {
        _notificationCenter = notificationCenter;
        _advisoryLog = advisoryLog;
        _timeProvider = timeProvider ?? TimeProvider.System;
        if (_notificationCenter is not null)
        {
            _notificationCenter.Changed += HandleNotificationCenterChanged;
        }
    }

    public event Action? Changed;

    /// <summary>
    /// Stores nothing; the returned run only carries the normalized start data to CompleteAsync.
    /// Any active message bar is hidden as "system" without being marked read.
    /// </summary>
    public DiagnosticsOperationRun Start(DiagnosticsOperationStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var startedAt = _timeProvider.GetUtcNow().UtcDateTime;
        // A blank TaskId becomes "diag-task-" plus 32 hex digits, and a blank CorrelationId falls
        // back to that task id.
        var taskId = Normalize(request.TaskId) ?? $"diag-task-{Guid.NewGuid():N}";
        var correlationId = Normalize(request.CorrelationId) ?? taskId;
        var source = Normalize(request.Source) ?? "diagnostics";

        lock (_gate)
        {
            HideActiveMessageBarLocked("system", startedAt, markRead: false);
        }

        // Raised even when no message bar was hidden.
        NotifyChanged();
        return new DiagnosticsOperationRun(
            Id: Guid.NewGuid().ToString("N"),
            TaskId: taskId,
            CorrelationId: correlationId,
            Source: source,
            PromptSummary: Redact(Normalize(request.PromptSummary)),
            TargetRoute: Normalize(request.TargetRoute),
            Model: Redact(Normalize(request.Model)),
            Tokens: request.Tokens ?? new DiagnosticsOperationTokenUsage(null, null, null, null, null, null, null),
            StartedAtUtc: startedAt);
    }

    /// <summary>
    /// The notification is awaited before anything is stored, so a failed or cancelled publish
    /// leaves the history unchanged. The token is checked once here and otherwise only passed to
    /// the publish call.
    /// </summary>
    public async Task<DiagnosticsOperationAuditRecord> CompleteAsync(
        DiagnosticsOperationRun run,
        DiagnosticsOperationCompleteRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // ToUniversalTime treats a caller value of Unspecified kind as local time.
        var completedAt = (request.CompletedAtUtc ?? _timeProvider.GetUtcNow().UtcDateTime).ToUniversalTime();
        var status = NormalizeStatus(request.Status);
        var normalizedSteps = NormalizeSteps(request.Steps);
        var summary = BuildSummary(status, request.Summary, normalizedSteps);
        var normalizedError = Redact(Normalize(request.Error));

        var notificationId = await PublishNotificationAsync(
            run,
            status,
            summary,
            normalizedError,
            cancellationToken).ConfigureAwait(false);
        // Prompt summary and model are normalized and redacted again, so a run built without Start
        // still meets the same rules. The record starts unread, with its message bar hidden and
        // dismissed by "system" at completion time. A completion earlier than the start gives a
        // DurationMs of 0.
        var record = new DiagnosticsOperationAuditRecord(
            Id: run.Id,
            TaskId: run.TaskId,
            CorrelationId: run.CorrelationId,
            Source: run.Source,
            PromptSummary: Redact(Normalize(run.PromptSummary)),
            TargetRoute: Normalize(run.TargetRoute),
            Model: Redact(Normalize(run.Model)),
            Tokens: run.Tokens,
            StartedAtUtc: DateTime.SpecifyKind(run.StartedAtUtc, DateTimeKind.Utc),
            CompletedAtUtc: completedAt,
            DurationMs: Math.Max(0, (completedAt - run.StartedAtUtc).TotalMilliseconds),
            Status: status,
            Summary: summary,
            Error: normalizedError,
            Steps: normalizedSteps,
            NotificationId: notificationId,
            MessageBarVisible: false,
            IsRead: false,
            MessageBarDismissedBy: "system",
            MessageBarDismissedAtUtc: completedAt);

        // Any active bar is hidden before the new record is added. Trimming happens in the same
        // lock, so a 501st record evicts the earliest inserted record, whatever its
        // CompletedAtUtc.
        lock (_gate)
        {
            HideActiveMessageBarLocked("system", completedAt, markRead: false);
            _records.Add(record);
            TrimLocked();
        }

        // Runs outside the lock, after the record is already visible to GetSnapshot.
        AppendAdvisory(record);
        NotifyChanged();
        return record;
    }

    public DiagnosticsOperationNotificationSnapshot GetSnapshot(int? limit = null)
    {
        // A null limit gives 100, zero or a negative limit gives 1, and 1000 gives 500.
        var normalizedLimit = Math.Clamp(limit ?? DefaultHistoryLimit, 1, MaxHistoryLimit);
        lock (_gate)
        {
            var active = GetActiveMessageBarLocked();
            var operations = _records
                .OrderByDescending(record => record.CompletedAtUtc)
                .Take(normalizedLimit)
                .ToArray();
            // Details and dismiss actions exist only while the active record is also marked
            // visible.
            var actions = active is null
                ? Array.Empty<DiagnosticsOperationNotificationActionDescriptor>()
                : new[]
                {
                    new DiagnosticsOperationNotificationActionDescriptor(
                        ObjectId: DetailsObjectId,
                        Action: "openDetails",
                        TargetId: active.Id,
                        Description: "Open diagnostics operation details."),
                    new DiagnosticsOperationNotificationActionDescriptor(
                        ObjectId: CloseObjectId,
                        Action: "dismiss",
                        TargetId: active.Id,
                        Description: "Dismiss the active diagnostics operation notification."),
                };

            // UnreadCount covers every stored record, not just the returned slice.
            return new DiagnosticsOperationNotificationSnapshot(
                Enabled: true,
                ActiveMessageBar: active,
                UnreadCount: _records.Count(record => !record.IsRead),
                Operations: operations,
                Actions: actions);
        }
    }

    /// <summary>
    /// Targets the given id, or the active record when no id is passed, and returns false when
    /// neither resolves to a stored record. Dismissing a record that is not active still updates it
    /// and returns true, leaving the active id unchanged. Unrecognized dismissedBy values become
    /// "user".
    /// </summary>
    public bool DismissMessageBar(string? recordId = null, string? dismissedBy = "user", bool markRead = true)
    {
        var dismissedAt = _timeProvider.GetUtcNow().UtcDateTime;
        var normalizedDismissedBy = NormalizeDismissedBy(dismissedBy);
        var changed = false;
        Guid? notificationId = null;

        lock (_gate)
        {
            var targetId = Normalize(recordId) ?? _activeMessageBarRecordId;
            if (targetId is null)
            {
                return false;
            }

            var index = _records.FindIndex(record => string.Equals(record.Id, targetId, StringComparison.Ordinal));
            if (index < 0)
            {
                return false;
            }

            var existing = _records[index];
            notificationId = existing.NotificationId;
            // With markRead false, the record keeps its existing read state instead of becoming
            // unread.
            _records[index] = existing with
            {
                MessageBarVisible = false,
                MessageBarDismissedBy = normalizedDismissedBy,
                MessageBarDismissedAtUtc = dismissedAt,
                IsRead = markRead || existing.IsRead,
            };
            if (string.Equals(_activeMessageBarRecordId, existing.Id, StringComparison.Ordinal))
            {
                _activeMessageBarRecordId = null;
            }

            changed = true;
        }

        if (changed)
        {
            // The notification center is told only when this call marked the record read and the
            // record has a notification.
            if (markRead && notificationId is { } id)
            {
                _notificationCenter?.MarkRead(id);
            }

            NotifyChanged();
        }

        return changed;
    }

    /// <summary>
    /// Returns false, and raises no Changed, when the target is missing or already read.
    /// </summary>
    public bool MarkRead(string? recordId = null)
    {
        var changed = false;
        Guid? notificationId = null;
        lock (_gate)
        {
            var targetId = Normalize(recordId) ?? _activeMessageBarRecordId;
            if (targetId is null)
            {
                return false;
            }

            var index = _records.FindIndex(record => string.Equals(record.Id, targetId, StringComparison.Ordinal));
            if (index < 0 || _records[index].IsRead)
            {
                return false;
            }

            notificationId = _records[index].NotificationId;
            _records[index] = _records[index] with { IsRead = true };
            changed = true;
        }

        if (changed)
        {
            if (notificationId is { } id)
            {
                _notificationCenter?.MarkRead(id);
            }

            NotifyChanged();
        }

        return changed;
    }

    /// <summary>
    /// Only detaches from the notification center; the stored records stay readable afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_notificationCenter is not null)
        {
            _notificationCenter.Changed -= HandleNotificationCenterChanged;
        }
    }

    /// <summary>
    /// Returns null when there is no notification center. Any status not listed below, including
    /// "running", takes the failed title, Critical severity, Prominent attention and priority 80.
    /// </summary>
    private async Task<Guid?> PublishNotificationAsync(
        DiagnosticsOperationRun run,
        string status,
        string summary,
        string? error,
        CancellationToken cancellationToken)
    {
        if (_notificationCenter is null)
        {
            return null;
        }

        var title = status switch
        {
            "succeeded" => "AI operation completed",
            "partial" => "AI operation partially completed",
            "cancelled" => "AI operation cancelled",
            "unverified" => "AI operation ended without verification",
            _ => "AI operation failed",
        };
        // With an error, the message reads "summary: error".
        var message = error is null ? summary : $"{summary}: {error}";
        var notification = await _notificationCenter.PublishAsync(new BrinoRexNotificationRequest
        {
            Source = NotificationSource,
            Title = title,
            Message = message,
            Severity = status switch
            {
                "succeeded" => BrinoRexNotificationSeverity.Success,
                "partial" => BrinoRexNotificationSeverity.Warning,
                "cancelled" => BrinoRexNotificationSeverity.Warning,
                "unverified" => BrinoRexNotificationSeverity.Warning,
                _ => BrinoRexNotificationSeverity.Critical,
            },
            Attention = status == "succeeded"
                ? BrinoRexNotificationAttention.Passive
                : BrinoRexNotificationAttention.Prominent,
            Priority = status == "succeeded" ? 20 : 80,
            DeduplicationKey = "diagnostics-operation:" + run.Id,
        }, cancellationToken).ConfigureAwait(false);
        return notification.Id;
    }

    /// <summary>
    /// Builds one metrics object that is used as both Metrics and Evidence. A step counts as failed
    /// when it did not succeed or carries error text. Any status other than "succeeded", compared
    /// without regard to case, is logged with the failure code, "warning" severity and the failure
    /// category.
    /// </summary>
    private void AppendAdvisory(DiagnosticsOperationAuditRecord record)
    {
        if (_advisoryLog is null)
        {
            return;
        }

        var details = new JsonObject
        {
            ["operationId"] = record.Id,
            ["taskId"] = record.TaskId,
            ["correlationId"] = record.CorrelationId,
            ["status"] = record.Status,
            ["durationMs"] = record.DurationMs,
            ["stepCount"] = record.Steps.Count,
            ["notificationId"] = record.NotificationId?.ToString(),
        };
        if (!string.IsNullOrWhiteSpace(record.Error))
        {
            details["error"] = record.Error;
        }

        var failedSteps = new JsonArray();
        foreach (var step in record.Steps.Where(step => !step.Succeeded || !string.IsNullOrWhiteSpace(step.Error)))
        {
            failedSteps.Add(new JsonObject
            {
                ["id"] = step.Id,
                ["index"] = step.Index,
                ["actionType"] = step.ActionType,
                ["targetKind"] = step.TargetKind,
                ["summary"] = step.Summary,
                ["error"] = step.Error,
                ["endpoint"] = step.Endpoint,
                ["durationMs"] = step.DurationMs,
                ["retryCount"] = step.RetryCount,
            });
        }

        if (failedSteps.Count > 0)
        {
            details["failedSteps"] = failedSteps;
        }

        var succeeded = string.Equals(
            record.Status,
            "succeeded",
            StringComparison.OrdinalIgnoreCase);
        _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
            RunId: record.CorrelationId,
            Source: record.Source,
            UserGoal: record.PromptSummary,
            Route: record.TargetRoute,
            Metrics: details,
            Advisories: new[]
            {
                new DiagnosticsAdvisoryEntry(
                    Id: "diagnostics-operation:" + record.Id,
                    TimestampUtc: record.CompletedAtUtc,
                    Code: succeeded ? "diagnostics-operation.completed" : "diagnostics-operation.failed",
                    Severity: succeeded ? "info" : "warning",
                    Category: succeeded ? "ai-operation-audit" : "ai-operation-failure",
                    Scope: "global",
                    Title: record.Summary,
                    Need: succeeded
                        ? "Keep AI diagnostics operations auditable after completion without blocking the user's view."
                        : "Capture failed AI diagnostics operations as reproducible developer feedback.",
                    Recommendation: succeeded
                        ? "Use /api/diag/ai-operation-notifications to inspect the active notification record and audit history."
                        : "Query /api/diag/ai-operation-notifications and /api/diag/advisories?category=ai-operation-failure, then improve the missing route, target metadata, typed action, verifier, or model routing contract shown in evidence.",
                    Evidence: details,
                    Tags: new Dictionary<string, string>
                    {
                        ["kind"] = "diagnostics-operation",
                        ["observationSurface"] = "virtual-input",
                        ["commandKind"] = "completion",
                    })
            }));
    }

    /// <summary>
    /// Syncs read state in one direction only: an unread record becomes read when its notification
    /// has left Current or is read there. Read records are never turned back to unread. Current is
    /// read before the lock is taken.
    /// </summary>
    private void HandleNotificationCenterChanged()
    {
        if (_notificationCenter is null || _reconcilingNotifications)
        {
            return;
        }

        var notifications = _notificationCenter.Current
            .Where(notification => notification.Source == NotificationSource)
            .ToDictionary(notification => notification.Id, notification => notification);
        var changed = false;

        lock (_gate)
        {
            for (var index = 0; index < _records.Count; index++)
            {
                var record = _records[index];
                if (record.NotificationId is not { } notificationId || record.IsRead)
                {
                    continue;
                }

                if (!notifications.TryGetValue(notificationId, out var notification) || notification.IsRead)
                {
                    _records[index] = record with { IsRead = true };
                    changed = true;
                }
            }
        }

        if (changed)
        {
            _reconcilingNotifications = true;
            try
            {
                NotifyChanged();
            }
            finally
            {
                _reconcilingNotifications = false;
            }
        }
    }

    /// <summary>
    /// An id that no longer matches a visible record yields null, so no actions are offered.
    /// </summary>
    private DiagnosticsOperationAuditRecord? GetActiveMessageBarLocked()
        => _activeMessageBarRecordId is null
            ? null
            : _records.FirstOrDefault(record =>
                string.Equals(record.Id, _activeMessageBarRecordId, StringComparison.Ordinal)
                && record.MessageBarVisible);

    /// <summary>
    /// The active id is cleared even when the record has already been trimmed out of the list.
    /// </summary>
    private void HideActiveMessageBarLocked(string dismissedBy, DateTime dismissedAtUtc, bool markRead)
    {
        if (_activeMessageBarRecordId is null)
        {
            return;
        }

        var index = _records.FindIndex(record =>
            string.Equals(record.Id, _activeMessageBarRecordId, StringComparison.Ordinal));
        if (index >= 0)
        {
            var existing = _records[index];
            _records[index] = existing with
            {
                MessageBarVisible = false,
                MessageBarDismissedBy = dismissedBy,
                MessageBarDismissedAtUtc = dismissedAtUtc,
                IsRead = markRead || existing.IsRead,
            };
        }

        _activeMessageBarRecordId = null;
    }

    private void TrimLocked()
    {
        if (_records.Count <= MaxHistoryLimit)
        {
            return;
        }

        // With 503 records, this removes the 3 earliest inserted.
        _records.RemoveRange(0, _records.Count - MaxHistoryLimit);
    }

    /// <summary>
    /// Trimmed and compared without regard to case, so " Succeeded " gives "succeeded"; null, blank
    /// and unknown values give "failed".
    /// </summary>
    private static string NormalizeStatus(string? status)
        => Normalize(status)?.ToLowerInvariant() switch
        {
            "succeeded" => "succeeded",
            "partial" => "partial",
            "cancelled" => "cancelled",
            "running" => "running",
            "unverified" => "unverified",
            _ => "failed",
        };

    private static string NormalizeDismissedBy(string? dismissedBy)
        => Normalize(dismissedBy)?.ToLowerInvariant() switch
        {
            "ai" => "ai",
            "diagnostics" => "diagnostics",
            "system" => "system",
            _ => "user",
        };

    /// <summary>
    /// Null or empty input gives an empty array. A step at position 0 with no Id and Index 0 gets
    /// Id "step-1" and keeps Index 0, so generated ids are one-based and fallback indexes
    /// zero-based. A negative DurationMs becomes null and a negative RetryCount becomes 0.
    /// </summary>
    private static IReadOnlyList<DiagnosticsOperationAuditStep> NormalizeSteps(IReadOnlyList<DiagnosticsOperationAuditStep>? steps)
    {
        if (steps is null || steps.Count == 0)
        {
            return Array.Empty<DiagnosticsOperationAuditStep>();
        }

        return steps.Select((step, index) => step with
        {
            Id = Normalize(step.Id) ?? $"step-{index + 1}",
            Index = step.Index > 0 ? step.Index : index,
            ActionType = Normalize(step.ActionType) ?? "unknown",
            TargetKind = Normalize(step.TargetKind),
            Summary = Redact(Normalize(step.Summary)),
            Error = Redact(Normalize(step.Error)),
            Observation = CloneJson(step.Observation),
            Timing = CloneJson(step.Timing),
            DurationMs = step.DurationMs is >= 0 ? step.DurationMs : null,
            Endpoint = Normalize(step.Endpoint),
            RetryCount = Math.Max(0, step.RetryCount),
            Skipped = step.Skipped,
        }).ToArray();
    }

    /// <summary>
    /// A non-blank caller summary, after redaction, always wins. Otherwise text is built from the
    /// steps, where failed counts steps whose Succeeded is false. Example: "partial" with 1 failed
    /// step of 3 gives "Diagnostics operation partially completed with 1 failed action(s).".
    /// "unverified" and "running" take the default branch.
    /// </summary>
    private static string BuildSummary(
        string status,
        string? requestedSummary,
        IReadOnlyList<DiagnosticsOperationAuditStep> steps)
    {
        var normalizedSummary = Redact(Normalize(requestedSummary));
        if (normalizedSummary is not null)
        {
            return normalizedSummary;
        }

        var total = steps.Count;
        var failed = steps.Count(step => !step.Succeeded);
        return status switch
        {
            "succeeded" =>
                total == 1 ? "Completed 1 diagnostics action." : $"Completed {total} diagnostics actions.",
            "partial" =>
                $"Diagnostics operation partially completed with {failed} failed action(s).",
            "cancelled" =>
                "Diagnostics operation was cancelled.",
            _ => failed > 0
                ? $"Diagnostics operation failed after {failed} failed action(s)."
                : "Diagnostics operation failed.",
        };
    }

    /// <summary>
    /// Copies by serializing and reparsing, so the stored step shares no nodes with the caller's
    /// JSON.
    /// </summary>
    private static JsonNode? CloneJson(JsonNode? node)
        => node is null ? null : JsonNode.Parse(node.ToJsonString());

    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input returns null. Bearer tokens are replaced before key assignments, and the result
    /// is trimmed.
    /// </summary>
    private static string? Redact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Normalize(value);
        }

        var redacted = BearerPattern.Replace(value.Trim(), "Bearer [redacted]");
        return SecretAssignmentPattern.Replace(redacted, match =>
        {
            var key = match.Groups["key"].Value;
            var separator = match.Groups["sep"].Value;
            return key + separator + "[redacted]";
        });
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread.
    /// </summary>
    private void NotifyChanged() => Changed?.Invoke();
}
