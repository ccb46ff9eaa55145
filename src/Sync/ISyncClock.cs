/*
 * Version clock identified by a NodeId that issues local versions and accepts observed remote
 * versions. Both calls take an optional current time.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncClock
{
    uint NodeId { get; }
    SyncVersion LastVersion { get; }
    SyncVersion NextLocalVersion(DateTime? utcNow = null);
    SyncVersion ObserveRemoteVersion(SyncVersion remoteVersion, DateTime? utcNow = null);
}
