/*
 * Queues privacy-filtered evidence in memory and uploads it in batches, gated by the volatile
 * _optedIn flag that SetOptInAsync sets. EnqueueAsync builds an envelope through
 * ValidationEvidencePrivacy, then, under _gate, prunes expired items, trims the oldest when full
 * and adds the new one; it may flush at once. FlushAsync, serialized by _flushLock and also run by
 * the optional timer, keeps taking due items oldest first and uploading them. Apply then removes
 * acknowledged items or schedules retries.
 */
namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// In-memory validation evidence queue: opt-in gated, privacy-filtered on enqueue, uploaded in
/// batches with retry back-off, and flushed in the background while opted in.
/// </summary>
public sealed class ValidationEvidenceReporter : IValidationEvidenceReporter, IDisposable
{
    /// <summary>
    /// Wraps each envelope with its retry state; these fields are changed only in Apply, under
    /// _gate.
    /// </summary>
    private sealed class QueueItem(ValidationEvidenceEnvelope envelope)
    {
        public ValidationEvidenceEnvelope Envelope { get; } = envelope;
        public int AttemptCount { get; set; }
        public DateTimeOffset? NextAttemptAtUtc { get; set; }
        public string? LastFailureReason { get; set; }
    }

    private readonly ValidationEvidenceOptions _options;
    private readonly IValidationEvidenceTransport _transport;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Created once per reporter and passed to every envelope it builds.
    /// </summary>
    private readonly string _anonymousInstallId = ValidationEvidencePrivacy.CreateAnonymousInstallId();
    private readonly object _gate = new();
    private readonly List<QueueItem> _queue = new();
    /// <summary>
    /// Lets only one flush run at a time, so timer ticks and immediate uploads never send the same
    /// items concurrently.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private readonly ITimer? _timer;
    /// <summary>
    /// Volatile because it is read outside any lock: by enqueue, by flush, and by the flush loop
    /// between batches.
    /// </summary>
    private volatile bool _optedIn;
    private ValidationEvidenceRecentUpload? _recentUpload;

    public ValidationEvidenceReporter(
        ValidationEvidenceOptions options,
        IValidationEvidenceTransport transport,
        TimeProvider? timeProvider = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _timeProvider = timeProvider ?? TimeProvider.System;
        if (options.BackgroundFlushInterval > TimeSpan.Zero)
        {
            // The first tick fires after one interval and then repeats at that period; the
            // returned task is discarded, and FlushInBackgroundAsync swallows its failures.
            _timer = _timeProvider.CreateTimer(_ => _ = FlushInBackgroundAsync(), null, options.BackgroundFlushInterval, options.BackgroundFlushInterval);
        }
    }

    private DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    public async Task<ValidationEvidenceEnqueueResult> EnqueueAsync(
        ValidationEvidenceDraft evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // While opted out, nothing is built or queued; a draft without an id reports an empty one.
        if (!_optedIn)
        {
            return new ValidationEvidenceEnqueueResult(false, evidence.EvidenceId ?? "", "Validation evidence reporting is not opted in.");
        }

        var now = UtcNow;
        ValidationEvidenceEnvelope envelope;
        try
        {
            envelope = ValidationEvidencePrivacy.CreateEnvelope(evidence, _options, _anonymousInstallId, now);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Envelope-creation failures of these two kinds become a refused result; other
            // exceptions propagate.
            return new ValidationEvidenceEnqueueResult(false, evidence.EvidenceId ?? "", ex.Message);
        }

        // Evidence that DropExpiredLocked would prune at once is refused here, with a reason.
        if (envelope.OccurredAtUtc < now - _options.Retention)
        {
            return new ValidationEvidenceEnqueueResult(false, envelope.EvidenceId, "Validation evidence is older than the retention period.");
        }

        lock (_gate)
        {
            DropExpiredLocked(now);
            // A full queue drops its oldest items, so the newest evidence is kept.
            if (_queue.Count >= _options.MaxQueueEntries)
            {
                // With MaxQueueEntries 100 and 100 items queued, one item is removed before the
                // add, which leaves 100.
                _queue.RemoveRange(0, _queue.Count - _options.MaxQueueEntries + 1);
            }

            _queue.Add(new QueueItem(envelope));
        }

        if (_options.UploadImmediately)
        {
            // The item is already queued at this point: a failed upload leaves it for a retry,
            // while a cancelled token throws out of this call.
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        return new ValidationEvidenceEnqueueResult(true, envelope.EvidenceId);
    }

    public Task<ValidationEvidenceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            DropExpiredLocked(UtcNow);
            // The oldest time is taken by EnqueuedAtUtc and is null for an empty queue; the item
            // list is copied under the lock.
            return Task.FromResult(new ValidationEvidenceStatus(
                Registered: true,
                _optedIn,
                _options.Endpoint is not null,
                _queue.Count,
                _queue.Count == 0 ? null : _queue.Min(item => item.Envelope.EnqueuedAtUtc),
                _recentUpload!,
                [.. _queue.Select(item => new ValidationEvidenceQueueItemStatus(
                    item.Envelope.EvidenceId,
                    item.Envelope.Domain,
                    item.Envelope.Capability,
                    item.Envelope.Protocol,
                    item.Envelope.Outcome,
                    item.Envelope.OccurredAtUtc,
                    item.AttemptCount,
                    item.NextAttemptAtUtc,
                    item.LastFailureReason))],
                ValidationEvidencePrivacySummary.Text));
        }
    }

    public Task SetOptInAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        _optedIn = enabled;
        // The flag is cleared first, so a running flush stops after its current batch.
        if (!enabled && _options.DeleteQueuedEvidenceOnOptOut)
        {
            return DeleteLocalEvidenceAsync(cancellationToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends due items oldest first, a batch at a time, until none is due or an upload fails.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is sent while opted out or when Options.Endpoint is null.
        if (!_optedIn || _options.Endpoint is null)
        {
            return;
        }

        await _flushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (_optedIn)
            {
                QueueItem[] batch;
                lock (_gate)
                {
                    var now = UtcNow;
                    DropExpiredLocked(now);
                    // Items still waiting out a retry delay are skipped. With BatchSize 20 and 45
                    // due items, rounds send 20, 20 and 5, and the loop ends when a round finds
                    // none.
                    batch = _queue
                        .Where(item => item.NextAttemptAtUtc is null || item.NextAttemptAtUtc <= now)
                        .OrderBy(item => item.Envelope.EnqueuedAtUtc)
                        .Take(_options.BatchSize)
                        .ToArray();
                }

                if (batch.Length == 0)
                {
                    return;
                }

                ValidationEvidenceUploadResult result;
                try
                {
                    // The upload runs outside _gate, so enqueues and status reads go on while it
                    // is in flight.
                    result = await _transport.UploadAsync([.. batch.Select(item => item.Envelope)], cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A transport that throws is treated as a failed upload; only cancellation
                    // escapes.
                    result = ValidationEvidenceUploadResult.Failed(ex.Message);
                }

                // A transport failure ends the flush, while an acknowledgement, even a partial
                // one, lets the next batch go.
                if (!Apply(batch, result))
                {
                    return;
                }
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    public Task DeleteLocalEvidenceAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _queue.Clear();
        }

        return Task.CompletedTask;
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// Accepted, duplicate and rejected items leave the queue; a failed upload, or an item the ack
    /// does not name, is retried after a delay that doubles from InitialRetryDelay up to
    /// MaxRetryDelay and is never earlier than the server's RetryAfter. Returns whether to go on.
    /// </summary>
    private bool Apply(QueueItem[] batch, ValidationEvidenceUploadResult result)
    {
        var now = UtcNow;
        // When the transport failed, any acknowledgement is ignored, so every item in the batch is
        // retried.
        var ack = result.TransportSucceeded ? result.Ack : null;
        var ids = batch.Select(item => item.Envelope.EvidenceId).ToHashSet(StringComparer.Ordinal);
        // Only ids from this batch count, so an acknowledgement naming other ids changes nothing.
        var done = (ack?.AcceptedEvidenceIds ?? []).Concat(ack?.DuplicateEvidenceIds ?? []).Where(ids.Contains).ToHashSet(StringComparer.Ordinal);
        // A rejected id listed twice keeps its first reason.
        var rejected = (ack?.Rejected ?? []).Where(item => ids.Contains(item.EvidenceId)).DistinctBy(item => item.EvidenceId).ToDictionary(item => item.EvidenceId, item => item.Reason, StringComparer.Ordinal);
        var failureReason = ack is null
            ? result.FailureReason ?? "Upload failed."
            : rejected.Count == 0 ? null : string.Join("; ", rejected.Select(item => $"{item.Key}: {item.Value}"));

        lock (_gate)
        {
            foreach (var item in batch)
            {
                if (done.Contains(item.Envelope.EvidenceId) || rejected.ContainsKey(item.Envelope.EvidenceId))
                {
                    _queue.Remove(item);
                    continue;
                }

                item.AttemptCount++;
                // Items missing from an acknowledgement get their own reason; with no
                // acknowledgement, each gets the transport's failure reason.
                item.LastFailureReason = ack is null ? failureReason : "Not acknowledged by the server.";
                // With InitialRetryDelay 2 s and MaxRetryDelay 30 s, attempts 1 to 5 wait 2, 4, 8,
                // 16 and 30 s.
                var backoff = TimeSpan.FromTicks((long)Math.Min(
                    _options.InitialRetryDelay.Ticks * Math.Pow(2, item.AttemptCount - 1),
                    _options.MaxRetryDelay.Ticks));
                // A Retry-After longer than the backoff wins; a negative one, from a past date,
                // never does.
                item.NextAttemptAtUtc = now + (result.RetryAfter is { } retryAfter && retryAfter > backoff ? retryAfter : backoff);
            }

            // The handled count adds done and rejected items; the failure reason is null when an
            // acknowledgement rejected nothing.
            _recentUpload = new ValidationEvidenceRecentUpload(now, batch.Length, done.Count + rejected.Count, ack is not null, failureReason);
        }

        return ack is not null;
    }

    /// <summary>
    /// Expiry is judged on OccurredAtUtc rather than on when the item was queued; every caller
    /// holds _gate.
    /// </summary>
    private void DropExpiredLocked(DateTimeOffset now) =>
        _queue.RemoveAll(item => item.Envelope.OccurredAtUtc < now - _options.Retention);

    private async Task FlushInBackgroundAsync()
    {
        try
        {
            // Called without a token, so it waits for any flush already running.
            await FlushAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A background flush that fails leaves the items queued for the next one.
        }
    }
}
