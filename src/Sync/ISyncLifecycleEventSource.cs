/*
 * Pairs a Notify method that takes a lifecycle event type with an EventRaised event carrying
 * SyncLifecycleEvent values.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncLifecycleEventSource
{
    event Action<SyncLifecycleEvent>? EventRaised;
    void Notify(SyncLifecycleEventType type);
}
