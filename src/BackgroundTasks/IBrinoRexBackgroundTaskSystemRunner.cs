#nullable enable

using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Runs one of the built-in unified task systems. Application logic may queue tasks,
/// inspect execution state, request cancellation, or observe terminal completion;
/// it does not call the original system engines directly.
/// </summary>
public interface IBrinoRexBackgroundTaskSystemRunner
{
    /// <summary>
    /// Runs only the requested task class. The result reports that run; cancellation stops waiting
    /// on the run rather than cancelling queued tasks.
    /// </summary>
    Task<BrinoRexBackgroundTaskSystemRunResult> RunAsync(
        BrinoRexBackgroundTaskSystemKind kind,
        CancellationToken cancellationToken = default);
}
