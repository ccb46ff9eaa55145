/*
 * Declares the capability gate contract. EvaluateAsync returns a decision for a capability id,
 * with an optional operation and a recordUsage flag that defaults to false. InvokeAsync carries
 * out an invocation, and HasActiveTestSession reports whether a test session is active.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface ISystemCapabilityGate
{
    ValueTask<SystemCapabilityDecision> EvaluateAsync(
        string capabilityId,
        string operation = null,
        bool recordUsage = false,
        CancellationToken cancellationToken = default);

    ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        CancellationToken cancellationToken = default);

    bool HasActiveTestSession { get; }
}
