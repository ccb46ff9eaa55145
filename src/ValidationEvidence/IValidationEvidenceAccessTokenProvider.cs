/*
 * Asynchronously tries to get an existing validation evidence access token, returning a nullable
 * string.
 */
namespace BrinoRex.Core.ValidationEvidence;

public interface IValidationEvidenceAccessTokenProvider
{
    ValueTask<string?> TryGetExistingAccessTokenAsync(CancellationToken cancellationToken = default);
}
