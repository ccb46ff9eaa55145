#nullable enable

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Application hook that receives the unified task snapshot after every mutation.
/// </summary>
public interface IBrinoRexBackgroundTaskSystemScheduler
{
    /// <summary>
    /// Receives the whole task list, not a delta, so an implementation can rebuild its platform
    /// state from this call alone.
    /// </summary>
    Task ReconcileAsync(IReadOnlyList<BrinoRexBackgroundTaskSnapshot> tasks, CancellationToken cancellationToken = default);
}
