using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

public interface IAgentBackendFactory
{
    string HarnessIdFor(string providerId);

    IBrinoRexAgentHarness CreateHarnessForProvider(string providerId);

    IEnumerable<IBrinoRexAgentHarness> CreateAgentHarnesses();

    IBrinoRexAgentHarness CreateChatHarnessForProvider(string providerId, IBrinoRexToolDispatcher dispatcher);

    /// <summary>
    /// Build a chat harness for the given provider with an explicit model id
    /// override. Default implementation falls back to the non-override
    /// CreateChatHarnessForProvider for implementations that predate this hook.
    /// </summary>
    public IBrinoRexAgentHarness CreateChatHarnessForProvider(
        string providerId, IBrinoRexToolDispatcher dispatcher, string? modelOverride)
    {
        // The model override is discarded here, so this behaves like the two-argument overload;
        // factories that honor a per-request model must implement this overload themselves.
        return CreateChatHarnessForProvider(providerId, dispatcher);
    }

    /// <summary>
    /// Build a chat-mode harness that exposes a structured CLI transport for the
    /// given provider. Default implementation returns null for harness factories
    /// that don't ship a structured CLI path.
    /// </summary>
    public IBrinoRexAgentHarness? CreateStructuredCliHarnessForProvider(
        string providerId,
        IBrinoRexToolDispatcher? dispatcher = null)
    {
        // Null means there is no structured CLI path, so callers must check the result before
        // using it.
        return null;
    }

    /// <summary>
    /// This also returns null by default, so factories without this transport need not implement
    /// it.
    /// </summary>
    public IBrinoRexAgentHarness? CreateOpenClawHarnessForProvider(string providerId)
    {
        return null;
    }

    IEnumerable<IBrinoRexAgentHarness> CreateChatHarnesses(IBrinoRexToolDispatcher dispatcher);

    string ResolveDefaultAgentHarnessId();

    AgentBackendSelection ResolveBackend(string? preferredProviderId = null);

    AgentBackendResolution ResolveBackendWithDiagnostics(
        string? preferredProviderId = null,
        BrinoRexRoutePolicy routePolicy = BrinoRexRoutePolicy.Auto,
        string? sessionId = null,
        AgentBackendPreference? agentPreference = null,
        string? preferredModelId = null);
}
