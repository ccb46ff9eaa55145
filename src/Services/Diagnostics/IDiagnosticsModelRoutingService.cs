/*
 * Declares a contract that returns a model routing snapshot through a ValueTask that can be
 * cancelled with ct.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsModelRoutingService
{
    ValueTask<DiagnosticsModelRoutingSnapshot> GetSnapshotAsync(CancellationToken ct = default);
}
