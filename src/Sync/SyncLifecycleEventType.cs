/*
 * Lifecycle moments reported to sync: start, resume, going to sleep and page closing.
 */
namespace BrinoRex.Core.Sync;

public enum SyncLifecycleEventType
{
    Started,
    Resumed,
    Sleeping,
    PageClosing
}
