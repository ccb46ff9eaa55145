/*
 * Immutable records that carry validation evidence from a caller's partial draft to a full
 * envelope, plus the results reported when an item is queued or rejected.
 */
namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Only domain, capability, protocol and outcome are required; device, recovery method, trace, id
/// and occurrence time default to null.
/// </summary>
public sealed record ValidationEvidenceDraft(
    string Domain,
    string Capability,
    string Protocol,
    ValidationEvidenceOutcome Outcome,
    ValidationEvidenceDevice? Device = null,
    string? RecoveryMethod = null,
    IReadOnlyList<ValidationEvidenceTraceField>? Trace = null,
    string? EvidenceId = null,
    DateTimeOffset? OccurredAtUtc = null);

/// <summary>
/// Unlike the draft, device, trace, id and occurrence time are required here, and SchemaVersion
/// defaults to 1 when not given.
/// </summary>
public sealed record ValidationEvidenceEnvelope(
    string EvidenceId,
    string IdempotencyKey,
    string AppId,
    string AppVersion,
    string AnonymousInstallId,
    string Domain,
    string Capability,
    string Protocol,
    ValidationEvidenceDevice Device,
    ValidationEvidenceOutcome Outcome,
    string? RecoveryMethod,
    IReadOnlyList<ValidationEvidenceTraceField> Trace,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset EnqueuedAtUtc,
    int SchemaVersion = 1);

/// <summary>
/// Reason is optional and defaults to null whether Queued is true or false.
/// </summary>
public sealed record ValidationEvidenceEnqueueResult(
    bool Queued,
    string EvidenceId,
    string? Reason = null);

/// <summary>
/// Unlike the enqueue result, Reason is required and non-nullable here.
/// </summary>
public sealed record ValidationEvidenceRejectedItem(
    string EvidenceId,
    string Reason);
