/*
 * Declares a contract for diagnostics agent objects: list them, find one by request, or invoke
 * one. Each call is async, takes a cancellation token and returns its own result type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsAgentObjectService
{
    Task<DiagnosticsAgentObjectsResult> ListObjectsAsync(
        CancellationToken cancellationToken = default);

    Task<DiagnosticsAgentObjectResult> FindObjectAsync(
        DiagnosticsAgentObjectFindRequest request,
        CancellationToken cancellationToken = default);

    Task<DiagnosticsAgentObjectInvokeResult> InvokeAsync(
        DiagnosticsAgentObjectInvokeRequest request,
        CancellationToken cancellationToken = default);
}
