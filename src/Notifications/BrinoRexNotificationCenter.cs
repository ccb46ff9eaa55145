/*
 * Keeps published notifications in one list, oldest first, under a single lock. PublishAsync
 * stamps the request with a new id and the time provider's clock, drops earlier entries with the
 * same non-blank deduplication key, appends the new one and trims the oldest beyond 200. MarkRead
 * swaps in a read copy. Both raise Changed after leaving the lock, and Current hands out a copy
 * taken under it.
 */
namespace BrinoRex.Core.Notifications;

/// <summary>
/// In-memory notification center; it keeps the newest notifications up to a fixed bound.
/// </summary>
public sealed class BrinoRexNotificationCenter : IBrinoRexNotificationCenter
{
    private const int MaxNotifications = 200;

    private readonly object _gate = new();
    private readonly List<BrinoRexNotification> _notifications = new();
    private readonly TimeProvider _timeProvider;

    public BrinoRexNotificationCenter(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event Action? Changed;

    /// <summary>
    /// Oldest first.
    /// </summary>
    public IReadOnlyList<BrinoRexNotification> Current
    {
        get
        {
            lock (_gate)
            {
                return _notifications.ToArray();
            }
        }
    }

    public Task<BrinoRexNotification> PublishAsync(
        BrinoRexNotificationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var notification = new BrinoRexNotification(
            Guid.NewGuid(),
            request.Source,
            request.Title,
            request.Message,
            request.Severity,
            request.Attention,
            request.Priority,
            request.DeduplicationKey,
            _timeProvider.GetUtcNow().UtcDateTime,
            IsRead: false);
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(request.DeduplicationKey))
            {
                // Keys compare by ordinal equality, so two keys that differ only in case both
                // stay; a republished key moves to the newest end rather than keeping its old
                // place.
                _notifications.RemoveAll(existing => existing.DeduplicationKey == request.DeduplicationKey);
            }

            _notifications.Add(notification);
            if (_notifications.Count > MaxNotifications)
            {
                // With 201 entries, RemoveRange(0, 1) drops the single oldest.
                _notifications.RemoveRange(0, _notifications.Count - MaxNotifications);
            }
        }

        Changed?.Invoke();
        return Task.FromResult(notification);
    }

    public bool MarkRead(Guid notificationId)
    {
        lock (_gate)
        {
            var index = _notifications.FindIndex(notification => notification.Id == notificationId);
            // An already read notification returns false and raises no Changed event.
            if (index < 0 || _notifications[index].IsRead)
            {
                return false;
            }

            _notifications[index] = _notifications[index] with { IsRead = true };
        }

        Changed?.Invoke();
        return true;
    }
}
