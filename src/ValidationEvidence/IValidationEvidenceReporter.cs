/*
 * Reporter contract for validation evidence: drafts are enqueued and yield an enqueue result.
 * Status can be read, opt-in switched, pending evidence flushed, and local evidence deleted, all
 * asynchronously and cancellable.
 */
namespace BrinoRex.Core.ValidationEvidence;

public interface IValidationEvidenceReporter
{
    Task<ValidationEvidenceEnqueueResult> EnqueueAsync(
        ValidationEvidenceDraft evidence,
        CancellationToken cancellationToken = default);

    Task<ValidationEvidenceStatus> GetStatusAsync(
        CancellationToken cancellationToken = default);

    Task SetOptInAsync(
        bool enabled,
        CancellationToken cancellationToken = default);

    Task FlushAsync(
        CancellationToken cancellationToken = default);

    Task DeleteLocalEvidenceAsync(
        CancellationToken cancellationToken = default);
}
