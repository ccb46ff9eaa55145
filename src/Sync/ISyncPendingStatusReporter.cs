/*
 * Updates pending-change status from supplied remote changes, or refreshes it with no input; both
 * calls are asynchronous and cancellable.
 */
using BrinoRex.Core.Storage;

namespace BrinoRex.Core.Sync;

public interface ISyncPendingStatusReporter
{
    Task UpdateRemotePendingChangesAsync(SyncRemotePendingChanges remoteChanges, CancellationToken ct = default);
    Task RefreshPendingChangesAsync(CancellationToken ct = default);
}
