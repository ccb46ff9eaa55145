namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Operations newest first, the visible message bar when there is one and the actions it offers.
/// </summary>
public sealed record DiagnosticsOperationNotificationSnapshot(
    bool Enabled,
    DiagnosticsOperationAuditRecord? ActiveMessageBar,
    int UnreadCount,
    IReadOnlyList<DiagnosticsOperationAuditRecord> Operations,
    IReadOnlyList<DiagnosticsOperationNotificationActionDescriptor> Actions);

public sealed record DiagnosticsOperationNotificationActionDescriptor(
    string ObjectId,
    string Action,
    string TargetId,
    string Description);

public sealed record DiagnosticsOperationNotificationDismissRequest(
    string? RecordId = null,
    string? DismissedBy = null,
    bool MarkRead = true);

public sealed record DiagnosticsOperationNotificationMarkReadRequest(string? RecordId = null);
