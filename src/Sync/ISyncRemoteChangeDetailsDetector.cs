/*
 * Extends the sync change detector with a per-user query that returns details of remote pending
 * changes.
 */
using BrinoRex.Core.Storage;

namespace BrinoRex.Core.Sync;

public interface ISyncRemoteChangeDetailsDetector : ISyncChangeDetector
{
    Task<SyncRemotePendingChanges> GetRemotePendingChangesAsync(
        string userId,
        CancellationToken ct = default);
}
