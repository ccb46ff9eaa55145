/*
 * Records that report the evidence pipeline's registration, opt-in, endpoint, queue and privacy
 * text, plus a request that toggles consent.
 */
namespace BrinoRex.Core.ValidationEvidence;

public sealed record ValidationEvidenceStatus(
    bool Registered,
    bool OptedIn,
    bool EndpointConfigured,
    int QueueCount,
    DateTimeOffset? OldestQueuedAtUtc,
    ValidationEvidenceRecentUpload RecentUpload,
    IReadOnlyList<ValidationEvidenceQueueItemStatus> Queue,
    string PrivacySummary);

public sealed record ValidationEvidenceConsentRequest(bool Enabled);
