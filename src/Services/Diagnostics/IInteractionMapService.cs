/*
 * Declares a contract with one cancellable call that returns an interaction map for a request.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IInteractionMapService
{
    Task<InteractionMapResult> GetMapAsync(
        InteractionMapRequest request,
        CancellationToken cancellationToken = default);
}
