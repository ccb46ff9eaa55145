/*
 * Declares a contract for one system capability, identified by CapabilityId and Kind.
 * GetStatusAsync returns its descriptor, and InvokeAsync runs an invocation. Unlike the gate's
 * InvokeAsync, both calls here also receive a SystemCapabilityContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services.Diagnostics;

public interface ISystemCapabilityProvider
{
    string CapabilityId { get; }

    SystemCapabilityProviderKind Kind { get; }

    ValueTask<SystemCapabilityDescriptor> GetStatusAsync(
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default);

    ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default);
}
