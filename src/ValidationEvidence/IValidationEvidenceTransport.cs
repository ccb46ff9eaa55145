/*
 * Uploads a list of evidence envelopes in one call and returns a single upload result for the
 * whole batch.
 */
namespace BrinoRex.Core.ValidationEvidence;

public interface IValidationEvidenceTransport
{
    Task<ValidationEvidenceUploadResult> UploadAsync(
        IReadOnlyList<ValidationEvidenceEnvelope> evidence,
        CancellationToken cancellationToken = default);
}
