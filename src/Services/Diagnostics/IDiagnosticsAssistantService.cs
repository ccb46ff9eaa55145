/*
 * Declares a contract with one cancellable async call that submits a request to the diagnostics
 * assistant and returns a submit result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsAssistantService
{
    Task<DiagnosticsAssistantSubmitResult> SubmitAsync(
        DiagnosticsAssistantSubmitRequest request,
        CancellationToken cancellationToken = default);
}
