/*
 * Declares a contract with a single cancellable navigation call that takes a request and returns a
 * result object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsNavigationService
{
    Task<DiagnosticsNavigationResult> NavigateAsync(
        DiagnosticsNavigationRequest request,
        CancellationToken cancellationToken = default);
}
