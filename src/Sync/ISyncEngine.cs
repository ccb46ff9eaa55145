/*
 * Sync engine contract with status flags and the last sync time. It runs a full sync, a
 * strategy-filtered sync or a single-table realtime sync, accepts change notices by table name,
 * and raises completion and progress events.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncEngine
{
    bool IsEnabled { get; }
    bool IsSyncing { get; }
    DateTimeOffset? LastSyncAt { get; }

    Task<SyncResult> SyncAsync(CancellationToken ct = default);
    Task<SyncResult> SyncAsync(SyncStrategy strategyFilter, CancellationToken ct = default);
    Task<SyncResult> SyncRealtimeAsync(string tableName, CancellationToken ct = default);
    void NotifyChanged(string tableName);

    event Action<SyncResult>? SyncCompleted;
    event Action<SyncProgress>? SyncProgressChanged;
}
