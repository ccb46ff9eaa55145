namespace BrinoRex.Core.Notifications;

/// <summary>
/// The app's in-process list of notifications.
/// </summary>
public interface IBrinoRexNotificationCenter
{
    /// <summary>
    /// Raised after every change, with no arguments; read Current again.
    /// </summary>
    event Action? Changed;

    IReadOnlyList<BrinoRexNotification> Current { get; }

    /// <summary>
    /// Stores the request as a new unread notification; one with the same DeduplicationKey is replaced.
    /// </summary>
    Task<BrinoRexNotification> PublishAsync(
        BrinoRexNotificationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false for an unknown id or a notification already read.
    /// </summary>
    bool MarkRead(Guid notificationId);
}
