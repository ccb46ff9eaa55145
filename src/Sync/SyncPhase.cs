namespace BrinoRex.Core.Sync;

public enum SyncPhase
{
    /// <summary>
    /// Phases run in order: check, pull, then push, then done.
    /// </summary>
    Checking,   // Quick remote state check
    Pulling,    // Reading remote changes
    Pushing,    // Writing local changes
    Done        // Sync complete
}
