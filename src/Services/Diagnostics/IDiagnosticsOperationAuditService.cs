/*
 * Declares the operation audit contract. Start returns a run, which CompleteAsync later takes
 * along with a completion request to produce a record. Listeners learn of changes through Changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsOperationAuditService
{
    event Action Changed;

    DiagnosticsOperationRun Start(DiagnosticsOperationStartRequest request);

    Task<DiagnosticsOperationAuditRecord> CompleteAsync(
        DiagnosticsOperationRun run,
        DiagnosticsOperationCompleteRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// limit is optional, and null leaves the snapshot size to the implementation.
    /// </summary>
    DiagnosticsOperationNotificationSnapshot GetSnapshot(int? limit = null);

    /// <summary>
    /// Both recordId parameters default to null, and what null selects is up to the implementation.
    /// markRead defaults to true, so dismissing also marks the message read unless the caller opts
    /// out.
    /// </summary>
    bool DismissMessageBar(
        string recordId = null,
        string dismissedBy = DiagnosticsOperationDismissalSources.User,
        bool markRead = true);

    bool MarkRead(string recordId = null);
}
