/*
 * Contract for simulated input: callers can query capabilities, run one action or a whole
 * sequence, and list candidate targets. Each call is asynchronous and accepts a cancellation
 * token.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public interface IVirtualInputService
{
    Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);
    Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default);
    Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default);
    Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default);
}
