using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

public sealed record AgentBackendPreference(
    string ProviderId,
    string? ModelId = null);

public sealed record AgentBackendSelection(
    string HarnessId,
    string ProviderId,
    string? ModelId = null)
{
    /// <summary>
    /// When set, this overrides the local-provider default but not a cap the turn's context options
    /// already carry.
    /// </summary>
    public int? MaxModelTools { get; init; }

    /// <summary>
    /// Returns true when the harness id carries the chat harness prefix.
    /// </summary>
    public bool IsChatBackend => HarnessId.StartsWith("brinorex.chat:", StringComparison.Ordinal);

    /// <summary>
    /// Optional candidate from the route policy final pick. Null when routing
    /// produced no candidate.
    /// </summary>
    public BrinoRexModelCandidate? RoutedCandidate { get; init; }

    /// <summary>
    /// Optional caller-supplied BrinoRexModelRouteRequest.
    /// </summary>
    public BrinoRexModelRouteRequest? RouteRequest { get; init; }

    /// <summary>
    /// Harness and provider ids are always overwritten, but the model only when this selection
    /// names one. For chat backends, the tool cap comes from the caller's context first, then
    /// MaxModelTools, then the local default. An ollama selection with neither set gets a cap of
    /// 32, and a cloud provider gets none.
    /// </summary>
    public BrinoRexAgentTurnInput ApplyTo(BrinoRexAgentTurnInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var updated = input with
        {
            HarnessId = HarnessId,
            ProviderId = ProviderId,
        };
        if (ModelId is not null)
            updated = updated with { ModelId = ModelId };

        // Non-chat harnesses keep the caller's context options unchanged.
        if (!IsChatBackend) return updated;

        // Chat harnesses are answer engines unless the user explicitly enables
        // schema-listed tools. Keep any explicit context option from the caller.
        return updated with
        {
            ContextOptions = updated.ContextOptions with
            {
                IncludeToolSchemasInPrompt = updated.ContextOptions.IncludeToolSchemasInPrompt ?? false,
                MaxModelTools = updated.ContextOptions.MaxModelTools
                    ?? MaxModelTools
                    ?? ResolveDefaultMaxModelTools()
            }
        };
    }

    private int? ResolveDefaultMaxModelTools()
    {
        // Null leaves the cap unset for every provider other than the two local ones.
        if (!IsLocalOpenAICompatibleProviderId(ProviderId))
            return null;

        // Local providers are usually resource constrained. Cloud/native wires
        // can handle a broader schema surface without forcing this cap.
        return 32;
    }

    /// <summary>
    /// Ids are matched case-insensitively, so "Ollama" and "LMStudio" also count as local.
    /// </summary>
    private static bool IsLocalOpenAICompatibleProviderId(string providerId)
        => string.Equals(providerId, "ollama", StringComparison.OrdinalIgnoreCase)
           || string.Equals(providerId, "lmstudio", StringComparison.OrdinalIgnoreCase);
};

public sealed record AgentBackendAttempt(
    string Strategy,
    string ProviderId,
    string DisplayName,
    bool Succeeded,
    string? Reason = null,
    string? HarnessId = null);

/// <param name="RouteDegradeReason">
/// Reason explaining why routing degraded from the requested route, or null
/// when no degrade occurred.
/// </param>
public sealed record AgentBackendResolution(
    AgentBackendSelection Selection,
    IReadOnlyList<AgentBackendAttempt> Attempts,
    bool AllowScriptedFallback,
    string? RouteDegradeReason = null);

public sealed record BrinoRexChatHarnessContext(
    string HarnessId,
    string ProviderId,
    string Endpoint,
    string ApiKey,
    string Model);
