/*
 * Provides an authorization provider whose answer is always null, so callers get no scheme or
 * parameter to attach.
 */
namespace BrinoRex.Core.ValidationEvidence;

public sealed record ValidationEvidenceAuthorizationHeader(string Scheme, string Parameter);

/// <summary>
/// Deliberately contains no durable credential.
/// </summary>
public sealed class NullValidationEvidenceAuthorizationProvider : IValidationEvidenceAuthorizationProvider
{
    public ValueTask<ValidationEvidenceAuthorizationHeader?> GetAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        // A cancelled token still throws here even though no work is done, so callers see
        // cancellation consistently.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<ValidationEvidenceAuthorizationHeader?>(null);
    }
}
