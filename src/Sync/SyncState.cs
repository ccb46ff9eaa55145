/*
 * Explicit values put NeverSynced and Unsyncable below zero, OutOfSync at 0 and Synced at 1.
 */
namespace BrinoRex.Core.Sync;

public enum SyncState
{
    NeverSynced = -2,
    Unsyncable = -1,
    OutOfSync = 0,
    Synced = 1
}
