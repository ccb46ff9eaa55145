/*
 * Sync transport contract with push and pull requests and a per-user status check, each of them
 * cancellable.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncTransport
{
    Task<SyncPushResult> PushAsync(SyncPushRequest request, CancellationToken ct = default);
    Task<SyncPullResult> PullAsync(SyncPullRequest request, CancellationToken ct = default);
    Task<SyncStatus> CheckAsync(string userId, CancellationToken ct = default);
}
