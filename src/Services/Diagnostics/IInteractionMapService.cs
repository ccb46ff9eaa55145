using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Resources;
using BrinoRex.Core.ErrorPages;
using BrinoRex.Core.Services.Diagnostics.InteractionMoves;
using BrinoRex.Extensions;
using BrinoRex.Metadata;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IInteractionMapService
{
    /// <summary>
    /// Builds the interaction map described by the request.
    /// </summary>
    Task<InteractionMapResult> GetMapAsync(
        InteractionMapRequest request,
        CancellationToken cancellationToken = default);
}
