/*
 * Declares the agent runtime contract. GetStatus checks an engine, with an optional command path.
 * RunAsync returns one final result, while RunStreamingAsync yields run events as an async stream.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IAiAgentRuntime
    {
        AiAgentRuntimeStatus GetStatus(AiProviderInfo engine, string commandPath = null);

        Task<AiAgentRunResult> RunAsync(
            AiAgentRunRequest request,
            CancellationToken cancellationToken = default);

        IAsyncEnumerable<AiAgentRunEvent> RunStreamingAsync(
            AiAgentRunRequest request,
            CancellationToken cancellationToken = default);
    }
}
