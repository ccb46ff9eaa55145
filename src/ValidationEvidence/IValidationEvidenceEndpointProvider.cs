/*
 * Asynchronously resolves the batch endpoint Uri, which may be null.
 */
namespace BrinoRex.Core.ValidationEvidence;

public interface IValidationEvidenceEndpointProvider
{
    ValueTask<Uri?> GetBatchEndpointAsync(CancellationToken cancellationToken = default);
}
