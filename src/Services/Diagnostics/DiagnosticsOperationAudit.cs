/*
 * Holds immutable data for one diagnostics operation: its state at start, a request to finish it,
 * and a final audit entry that repeats each start field and adds outcome, timing, notification and
 * message bar fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrinoRex.Core.Services.Diagnostics;

public sealed record DiagnosticsOperationRun(
    string Id,
    string TaskId,
    string CorrelationId,
    string Source,
    string PromptSummary,
    string TargetRoute,
    string Model,
    DiagnosticsOperationTokenUsage Tokens,
    DateTime StartedAtUtc);

/// <summary>
/// Only Status is required; the other members default to null when the caller leaves them out.
/// </summary>
public sealed record DiagnosticsOperationCompleteRequest(
    string Status,
    string? Summary = null,
    string? Error = null,
    IReadOnlyList<DiagnosticsOperationAuditStep>? Steps = null,
    DateTime? CompletedAtUtc = null);

/// <summary>
/// Record equality compares Steps by list reference, not by its items.
/// </summary>
public sealed record DiagnosticsOperationAuditRecord(
    string Id,
    string TaskId,
    string CorrelationId,
    string Source,
    string PromptSummary,
    string TargetRoute,
    string Model,
    DiagnosticsOperationTokenUsage Tokens,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    double DurationMs,
    string Status,
    string Summary,
    string? Error,
    IReadOnlyList<DiagnosticsOperationAuditStep> Steps,
    Guid? NotificationId,
    bool IsRead,
    bool MessageBarVisible,
    string? MessageBarDismissedBy,
    DateTime? MessageBarDismissedAtUtc);
