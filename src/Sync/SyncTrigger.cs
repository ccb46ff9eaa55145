/*
 * Sources that can start a sync: manual, periodic, lifecycle, realtime or idle.
 */
namespace BrinoRex.Core.Sync;

public enum SyncTrigger
{
    Manual,
    Periodic,
    Lifecycle,
    Realtime,
    Idle
}
