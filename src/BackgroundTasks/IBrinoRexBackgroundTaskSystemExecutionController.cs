#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Allows platform workers to wait until an open-app runner has accepted a specific
/// scheduled claim or a matching external execution context has ended.
/// </summary>
public interface IBrinoRexBackgroundTaskSystemExecutionController
{
    /// <summary>
    /// Suppresses local claim execution for an explicit external execution context.
    /// The context deliberately cannot complete local work accepted by another owner;
    /// its platform wrapper may only release its own durable withdrawal marker.
    /// Disposing the token removes the suppression without completing pending scheduled claims.
    /// </summary>
    IDisposable BeginSystemExecution(BrinoRexBackgroundTaskSystemKind kind);

    /// <summary>
    /// Claims work only for its requested class. Returned identifiers are already
    /// admitted according to that class's own active-cap policy.
    /// </summary>
    Task<IReadOnlyList<string>> ClaimDueSystemTasksAsync(
        BrinoRexBackgroundTaskSystemKind kind,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes when each requested task reaches a terminal state or no longer has
    /// local pending execution. A live runner receives an early wakeup for its scan;
    /// an ended execution context waits for its final reconciliation and then leaves
    /// the task pending for the next owner.
    /// </summary>
    Task WaitForSystemTasksAsync(
        IReadOnlyCollection<string> taskIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Durably transfers one accepted claim to platform deferred notification delivery
    /// without entering a running local lifecycle owned by a different context.
    /// Unknown or no longer claimed identifiers are ignored.
    /// </summary>
    Task<bool> ExpireSystemExecutionAsync(
        string taskId,
        CancellationToken cancellationToken = default);
}
