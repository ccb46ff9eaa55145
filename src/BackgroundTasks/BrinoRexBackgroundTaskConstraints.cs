/*
 * Declares three enums for background tasks: the network a task needs, the system task kind, and
 * the outcome a run reports.
 */
namespace BrinoRex.Core.BackgroundTasks
{
    public enum BrinoRexBackgroundTaskNetworkRequirement
    {
        None,
        Connected,
        Unmetered
    }

    public enum BrinoRexBackgroundTaskSystemKind
    {
        Refresh,
        Processing
    }

    public enum BrinoRexBackgroundTaskSystemRunStatus
    {
        NoWork,
        Succeeded,
        Retry
    }
}
