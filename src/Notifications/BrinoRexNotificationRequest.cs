namespace BrinoRex.Core.Notifications;

public sealed record BrinoRexNotificationRequest
{
    public string Source { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Message { get; init; }
    public BrinoRexNotificationSeverity Severity { get; init; }
    public BrinoRexNotificationAttention Attention { get; init; } = BrinoRexNotificationAttention.Normal;
    public int Priority { get; init; }
    public string? DeduplicationKey { get; init; }
}

/// <summary>
/// A published notification: the request's fields, its id, when it was published and whether it was read.
/// </summary>
public sealed record BrinoRexNotification(
    Guid Id,
    string Source,
    string Title,
    string? Message,
    BrinoRexNotificationSeverity Severity,
    BrinoRexNotificationAttention Attention,
    int Priority,
    string? DeduplicationKey,
    DateTime PublishedAtUtc,
    bool IsRead);
