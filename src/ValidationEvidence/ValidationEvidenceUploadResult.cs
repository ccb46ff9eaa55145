namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Response payload of the evidence ingestion endpoint.
/// Lists per-item outcomes: accepted, duplicate or rejected.
/// </summary>
public sealed record ValidationEvidenceBatchAck(
    IReadOnlyList<string> AcceptedEvidenceIds,
    IReadOnlyList<string>? DuplicateEvidenceIds = null,
    IReadOnlyList<ValidationEvidenceRejectedItem>? Rejected = null);

public sealed record ValidationEvidenceBatchRequest(IReadOnlyList<ValidationEvidenceEnvelope> Evidence);

/// <summary>
/// Result of one upload cycle. TransportSucceeded tells whether the request itself went through,
/// separately from the per-item outcomes in the acknowledgement.
/// </summary>
public sealed record ValidationEvidenceUploadResult(
    bool TransportSucceeded,
    ValidationEvidenceBatchAck? Ack = null,
    string? FailureReason = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Transport success says nothing about the individual items: the ack can still list duplicates
    /// or rejections, so callers must inspect it per item. FailureReason and RetryAfter stay null
    /// on this path.
    /// </summary>
    public static ValidationEvidenceUploadResult Succeeded(ValidationEvidenceBatchAck ack) =>
        new(TransportSucceeded: true, Ack: ack);

    /// <summary>
    /// Ack is always null here, so no item counts as acknowledged. A null retryAfter means the
    /// failure carried no delay, not that retrying immediately is allowed.
    /// </summary>
    public static ValidationEvidenceUploadResult Failed(string reason, TimeSpan? retryAfter = null) =>
        new(TransportSucceeded: false, FailureReason: reason, RetryAfter: retryAfter);
}

/// <summary>A summarized record of a past upload attempt.</summary>
public sealed record ValidationEvidenceRecentUpload(
    DateTimeOffset AttemptedAtUtc,
    int SentCount,
    int AcknowledgedCount,
    bool Succeeded,
    string? FailureReason);

/// <summary>Read-only view of a queued item's local state.</summary>
public sealed record ValidationEvidenceQueueItemStatus(
    string EvidenceId,
    string Domain,
    string Capability,
    string Protocol,
    ValidationEvidenceOutcome Outcome,
    DateTimeOffset OccurredAtUtc,
    int AttemptCount,
    DateTimeOffset? NextAttemptAtUtc,
    string? LastFailureReason);
