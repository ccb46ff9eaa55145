/*
 * Asynchronously supplies a nullable validation evidence authorization header, returned as a
 * ValueTask.
 */
namespace BrinoRex.Core.ValidationEvidence;

public interface IValidationEvidenceAuthorizationProvider
{
    ValueTask<ValidationEvidenceAuthorizationHeader?> GetAuthorizationAsync(
        CancellationToken cancellationToken = default);
}
