/*
 * Declares a policy contract that evaluates an AI provider and returns a launch decision for its
 * agent process.
 */
using System.Text.Json;

namespace BrinoRex.Core.Services
{
    public interface IAgentProcessLaunchPolicy
    {
        AgentProcessLaunchDecision Evaluate(AiProviderInfo provider);
    }
}
