/*
 * Asynchronously supplies a sync access token, which may be null, and accepts a cancellation
 * token.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
