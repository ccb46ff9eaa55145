/*
 * Streams realtime sync hints for a given subscription as an asynchronous sequence that callers
 * enumerate.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncRealtimeHintTransport
{
    IAsyncEnumerable<SyncRealtimeHint> SubscribeAsync(
        SyncRealtimeSubscription subscription,
        CancellationToken cancellationToken = default);
}
