using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRexModels = BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

/// <summary>
/// Every dependency is optional. A missing one makes the matching route return null, an empty list
/// or a failed attempt; only the launch policy gets a default.
/// </summary>
public sealed class AgentBackendFactory(
    IAiAgentRuntime? runtime = null,
    IAiConfigService? config = null,
    ChatHarnessFactory? chatHarnessFactory = null,
    BrinoRexModels.IBrinoRexModelRouter? modelRouter = null,
    BrinoRexModels.IBrinoRexModelCatalog? modelCatalog = null,
    StructuredCliHarnessFactory? structuredCliHarnessFactory = null,
    BrinoRexMcpEndpointOptions? mcpEndpoint = null,
    OpenClawHarnessFactory? openClawHarnessFactory = null,
    IAgentProcessLaunchPolicy? agentProcessLaunchPolicy = null) : IAgentBackendFactory
{
    public const string CliHarnessIdPrefix = "brinorex.cli:";
    /// <summary>
    /// Structured local-CLI harness id prefix. A structured-CLI provider (Codex/Claude Code/
    /// Gemini CLI/Cursor Agent) with structured mode enabled resolves to
    /// <c>"brinorex.cli2:" + providerId</c> instead of the unstructured
    /// <see cref="CliHarnessIdPrefix"/> harness. OpenClaw remains on its existing
    /// dedicated event-stream route and is never handed up to structured-CLI mode.
    /// </summary>
    public const string StructuredCliHarnessIdPrefix = "brinorex.cli2:";
    public const string ChatHarnessIdPrefix = "brinorex.chat:";
    /// <summary>
    /// Harness id prefix for the OpenClaw gateway route. Unlike the Codex-family
    /// routes (external resume-capable CLIs driven through JSONL), OpenClaw is a
    /// long-running WebSocket service and is wired exactly like the OpenAI-compatible
    /// chat harness: it registers its own runner + assembler for this route and is
    /// driven through the generic prepared-turn program path — never through
    /// <see cref="CliHarnessIdPrefix"/> / <see cref="StructuredCliHarnessIdPrefix"/>
    /// process launching.
    /// </summary>
    public const string OpenClawHarnessIdPrefix = "brinorex.openclaw:";
    /// <summary>
    /// Default cap on model-callable BrinoRex tools for local OpenAI-compatible API
    /// harnesses. brinorex-json-v4 exposes every namespace whose permissions the host
    /// grants (including admin/elevated); small local models fail to select from such a
    /// large catalog. Explicit <see cref="AgentBackendSelection.MaxModelTools"/> overrides.
    /// </summary>
    internal const int LocalChatMaxModelTools = 32;
    public const string AutoProviderId = "auto";
    private const string OpenAiOfficialEndpoint = "https://api.openai.com/v1";
    private readonly IAiAgentRuntime? _runtime = runtime;
    private readonly IAiConfigService? _config = config;
    private readonly ChatHarnessFactory? _chatHarnessFactory = chatHarnessFactory;
    private readonly BrinoRexModels.IBrinoRexModelRouter? _modelRouter = modelRouter;
    private readonly BrinoRexModels.IBrinoRexModelCatalog? _modelCatalog = modelCatalog;
    private readonly StructuredCliHarnessFactory? _structuredCliHarnessFactory = structuredCliHarnessFactory;
    private readonly BrinoRexMcpEndpointOptions? _mcpEndpoint = mcpEndpoint;
    private readonly OpenClawHarnessFactory? _openClawHarnessFactory = openClawHarnessFactory;
    private readonly IAgentProcessLaunchPolicy _agentProcessLaunchPolicy =
        agentProcessLaunchPolicy ?? new DefaultAgentProcessLaunchPolicy();
    private const string AgentPreferredStrategy = "Agent preferred backend";

    // A CLI provider's harness id. The OpenClaw provider hosts a long-running
    // WebSocket gateway, so it has its own dedicated harness id prefix — driven
    // by its own runner/assembler registration rather than the generic CLI/
    // structured-CLI dispatch (see OpenClawHarnessIdPrefix).
    public string HarnessIdFor(string providerId)
    {
        // Order matters: API first, then OpenClaw, then structured CLI, then plain CLI. A found
        // provider yields its canonical id, so alias spellings share one harness id. An unknown
        // "foo" gives "brinorex.cli:foo".
        AiProviderInfo? provider = FindProvider(providerId);
        if (provider is not null && provider.IsApi)
        {
            return ChatHarnessIdPrefix + provider.Id;
        }

        if (provider is not null && provider.IsAgent && IsOpenClawProvider(provider.Id))
        {
            return OpenClawHarnessIdPrefix + provider.Id;
        }

        return provider is not null && provider.IsAgent && PrefersStructuredCli(provider.Id)
            ? StructuredCliHarnessIdPrefix + provider.Id
            : CliHarnessIdPrefix + (provider?.Id ?? providerId);
    }

    private static bool IsOpenClawProvider(string providerId) =>
        string.Equals(providerId, "openclaw", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Structured mode needs a registered factory, one of the four protocol ids and no opt-out. A
    /// missing config service counts as enabled.
    /// </summary>
    private bool PrefersStructuredCli(string providerId) =>
        _structuredCliHarnessFactory is not null
            && HasStructuredCliProtocol(providerId)
            && (_config?.GetStructuredCliEnabled(providerId) ?? true);

    // OpenClaw deliberately does NOT have a structured-CLI launch/parser
    // profile (it's a long-running gateway, not a short-lived code-agent
    // binary); it participates in config/discovery only, routed through its
    // own OpenClawHarnessFactory.
    private static bool HasStructuredCliProtocol(string providerId) =>
        string.Equals(providerId, "codex-cli", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "claude-code", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "gemini-cli", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "cursor-agent", StringComparison.OrdinalIgnoreCase);

    public IBrinoRexAgentHarness? CreateHarnessForProvider(string providerId)
    {
        // Both services are required because RunCliStream dereferences them with the
        // null-forgiving operator.
        if (_runtime is null || _config is null || string.IsNullOrWhiteSpace(providerId))
        {
            return null;
        }

        AiProviderInfo? provider = FindProvider(providerId);
        if (provider is null || !provider.IsAgent || IsOpenClawProvider(provider.Id))
        {
            return null;
        }

        if (!CanLaunchDirectLocalCli(provider, out string _))
        {
            return null;
        }

        // This always returns the unstructured harness, even when HarnessIdFor would return the
        // structured prefix.
        return CreateCliHarness(provider);
    }

    /// <summary>
    /// The structured local-CLI harness for <paramref name="providerId"/>, or <c>null</c>
    /// when structured-CLI mode doesn't apply (the provider isn't a structured-CLI protocol
    /// — Codex/Claude Code/Gemini CLI/Cursor Agent — not the agent provider, the local CLI
    /// can't be launched directly, or no <see cref="StructuredCliHarnessFactory"/> is
    /// registered). OpenClaw is never routed here.
    /// </summary>
    /// <param name="dispatcher">
    /// Optional BrinoRex tool-facade backend stamped onto the <see cref="BrinoRexStructuredCliHarnessContext"/>.
    /// Pass the same shared dispatcher instance the chat harness uses so the
    /// structured-CLI host-command handshake (<c>brinorex_extension_request</c>)
    /// routes through one coherent backend. Null falls back to the runner's self-built default
    /// namespaces — preserved for single-harness dispatch before a shared
    /// dispatcher is available.
    /// </param>
    public IBrinoRexAgentHarness? CreateStructuredCliHarnessForProvider(string providerId, IBrinoRexToolDispatcher? dispatcher = null)
    {
        if (_config is null || _structuredCliHarnessFactory is null || string.IsNullOrWhiteSpace(providerId))
        {
            return null;
        }

        AiProviderInfo? provider = FindProvider(providerId);
        if (provider is null || !provider.IsAgent || !HasStructuredCliProtocol(provider.Id))
        {
            return null;
        }

        if (!CanLaunchDirectLocalCli(provider, out string _))
        {
            return null;
        }

        BrinoRexStructuredCliHarnessContext context = new(
            StructuredCliHarnessIdPrefix + provider.Id,
            provider.Id,
            _config.GetCommandPath(provider.Id),
            _config.GetWorkingDirectory(provider.Id),
            _mcpEndpoint?.Url)
        {
            PermissionMode = _config.GetPermissionMode(provider.Id),
            ToolDispatcher = dispatcher
        };

        return _structuredCliHarnessFactory(context);
    }

    public IEnumerable<IBrinoRexAgentHarness> CreateAgentHarnesses()
    {
        if (_runtime is null || _config is null)
        {
            return [];
        }

        // OpenClaw is gated by its gateway context, not by launch policy.
        List<AiProviderInfo> agentProviders = _config.AvailableProviders
            .Where(provider => provider.IsAgent)
            .ToList();

        List<IBrinoRexAgentHarness> harnesses = [];
        foreach (AiProviderInfo provider in agentProviders)
        {
            if (IsOpenClawProvider(provider.Id))
            {
                // Gated independently of CLI availability — OpenClaw is a
                // long-running gateway, not a short-lived code-agent binary.
                if (CreateOpenClawHarnessForProvider(provider.Id) is { } openClaw)
                {
                    harnesses.Add(openClaw);
                }
                continue;
            }

            if (!CanLaunchDirectLocalCli(provider, out string _))
            {
                continue;
            }

            // Both harnesses are added whenever they can be built, whatever the structured-CLI
            // setting, so either prefix HarnessIdFor or the handoff returns has a harness.
            harnesses.Add(CreateCliHarness(provider));
            if (CreateStructuredCliHarnessForProvider(provider.Id) is { } structured)
            {
                harnesses.Add(structured);
            }
        }

        return harnesses;
    }

    /// <summary>
    /// The OpenClaw gateway harness for <paramref name="providerId"/>, or
    /// <c>null</c> when the gateway isn't configured/eligible
    /// (no usable ws:// endpoint, or a non-loopback endpoint without both the
    /// explicit <c>DangerouslyAllowRemoteOpenClaw</c> opt-in and a token).
    /// </summary>
    public IBrinoRexAgentHarness? CreateOpenClawHarnessForProvider(string providerId)
    {
        if (!TryBuildOpenClawContext(providerId, out BrinoRexOpenClawHarnessContext? context, out _))
        {
            return null;
        }

        // The null-forgiving operators hold because the builder returns false when the factory is
        // null and sets the context only on success.
        return _openClawHarnessFactory!(context!);
    }

    /// <summary>
    /// Builds the OpenClaw gateway harness context (endpoint/credential/
    /// remote-policy), or the specific reason it can't — shared by
    /// <see cref="CreateOpenClawHarnessForProvider"/> (used where no visibility
    /// into why a gateway isn't eligible is needed) and the
    /// attempt-recording backend resolution path.
    /// </summary>
    private bool TryBuildOpenClawContext(
        string providerId,
        out BrinoRexOpenClawHarnessContext? context,
        out string? failureReason)
    {
        context = null;
        failureReason = null;

        if (_config is null || string.IsNullOrWhiteSpace(providerId))
        {
            failureReason = "Not the OpenClaw backend.";
            return false;
        }

        AiProviderInfo? provider = FindProvider(providerId);
        if (provider is null || !provider.IsAgent || !IsOpenClawProvider(provider.Id))
        {
            failureReason = "Not the OpenClaw backend.";
            return false;
        }

        if (_openClawHarnessFactory is null)
        {
            failureReason = "OpenClaw harness is not registered in this composition.";
            return false;
        }

        string? endpoint = _config.GetEndpoint(provider.Id);
        Uri? endpointUri = null;
        bool endpointValid = !string.IsNullOrWhiteSpace(endpoint)
            && Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out endpointUri)
            && (endpointUri.Scheme == "ws" || endpointUri.Scheme == "wss");
        if (!endpointValid)
        {
            failureReason = "No usable OpenClaw gateway endpoint configured (expected a ws:// or wss:// URL).";
            return false;
        }

        string? token = _config.GetApiKey(provider.Id);
        bool allowRemote = _config.GetDangerouslyAllowRemoteOpenClaw();
        // Loopback endpoints need neither the flag nor a token. Remote ones need both, with the
        // flag checked first so the message names it.
        if (!endpointUri!.IsLoopback)
        {
            if (!allowRemote)
            {
                failureReason =
                    "Non-loopback OpenClaw endpoint refused: enable DangerouslyAllowRemoteOpenClaw "
                    + "in AI settings to use a remote gateway.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                failureReason = "Non-loopback OpenClaw endpoint requires a gateway token (the API key field of the OpenClaw provider).";
                return false;
            }
        }

        context = new BrinoRexOpenClawHarnessContext(
            OpenClawHarnessIdPrefix + provider.Id,
            provider.Id,
            endpointUri,
            string.IsNullOrWhiteSpace(token) ? null : token,
            allowRemote);
        return true;
    }

    public IBrinoRexAgentHarness? CreateChatHarnessForProvider(string providerId, IBrinoRexToolDispatcher dispatcher) =>
        CreateChatHarnessForProvider(providerId, dispatcher, modelOverride: null);

    /// <summary>
    /// Builds a single local OpenAI-compatible harness for the explicit provider/model route
    /// only. Unlike <see cref="CreateChatHarnesses"/> this does not enumerate "useful" providers.
    /// Returns <c>null</c> when the provider/model cannot be resolved (similar to agent harness
    /// creation where ineligible providers are omitted).
    /// </summary>
    public IBrinoRexAgentHarness? CreateChatHarnessForProvider(
        string providerId,
        IBrinoRexToolDispatcher dispatcher,
        string? modelOverride)
    {
        // A null dispatcher throws even when the provider can't be resolved.
        ArgumentNullException.ThrowIfNull(dispatcher);
        AiProviderInfo? provider = FindProvider(providerId);
        BrinoRexChatHarnessContext? context = ResolveChatContext(provider, modelOverride);
        return context is null ? null : _chatHarnessFactory!(context, dispatcher);
    }

    public IEnumerable<IBrinoRexAgentHarness> CreateChatHarnesses(IBrinoRexToolDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (_config is null || _chatHarnessFactory is null)
        {
            return [];
        }

        // ToList runs the factory once per eligible API provider now rather than on each
        // enumeration.
        return _config.AvailableProviders
            .Where(provider => provider.IsApi)
            .Select(provider => (provider, context: ResolveChatContext(provider)))
            .Where(pair => pair.context is not null)
            .Select(pair => _chatHarnessFactory(pair.context!, dispatcher))
            .ToList();
    }

    public string? ResolveDefaultAgentHarnessId() => ResolveBackend()?.HarnessId;

    public AgentBackendSelection? ResolveBackend(string? preferredProviderId = null) =>
        ResolveBackendWithDiagnostics(preferredProviderId).Selection;

    /// <summary>
    /// Precedence with a router: "auto" goes to automatic routing, any other non-blank id is an
    /// explicit pick, then a remembered agent preference, then the settings default with a
    /// resolvable model. Anything those steps don't claim, and every request when no router is
    /// registered, falls to the legacy chain.
    /// </summary>
    public AgentBackendResolution ResolveBackendWithDiagnostics(
        string? preferredProviderId = null,
        BrinoRexModels.BrinoRexRoutePolicy routePolicy = BrinoRexModels.BrinoRexRoutePolicy.Auto,
        string? sessionId = null,
        AgentBackendPreference? agentPreference = null,
        string? preferredModelId = null)
    {
        List<AgentBackendAttempt> attempts = [];

        if (_config is null)
        {
            attempts.Add(new AgentBackendAttempt(
                "Config",
                null,
                "AI settings",
                false,
                "AI config service is not registered.",
                null));
            // The trailing flag is the one the legacy chain sets to true when no explicit backend
            // intent was seen.
            return new AgentBackendResolution(null, attempts, true);
        }

        if (_modelRouter is not null)
        {
            // This is checked before the non-blank test below, because "auto" is itself non-blank.
            // The match trims and ignores case.
            if (IsAutoProviderId(preferredProviderId))
            {
                return ResolveAutoViaRouter(routePolicy, sessionId);
            }

            if (!string.IsNullOrWhiteSpace(preferredProviderId))
            {
                return ResolveExplicitUserViaRouter(preferredProviderId, routePolicy, sessionId, preferredModelId);
            }

            // A remembered, agent-supplied preference (advisory, never overriding an explicit or
            // Auto pick) outranks the settings default. Unavailable / ineligible hints fall through
            // to the configured default via the legacy chain.
            if (agentPreference is not null)
            {
                // Empty ModelId != inherit-only: OpenClaw remembers agent identity (e.g. main) with no
                // model pin; Codex remembers only a concrete model id. Resolve either shape.
                AiProviderInfo? preferred = FindProvider(agentPreference.ProviderId);
                // The preference applies only when its provider exists and some model resolves for
                // it; otherwise the settings default below is tried.
                if (preferred is not null && ResolvePreferredModelId(agentPreference, preferred) is { } preferredModel)
                {
                    // Passing the preference on lets the legacy fallback still try it. The degrade
                    // message then reads "Agent preferred backend 'X' is unavailable (...)".
                    return ResolveConfiguredDefaultViaRouter(
                        preferred,
                        preferredModel,
                        routePolicy,
                        sessionId,
                        strategy: AgentPreferredStrategy,
                        targetNoun: AgentPreferredStrategy,
                        legacyAgentPreference: agentPreference);
                }
            }

            AiProviderInfo? configuredDefault = FindProvider(_config.DefaultProviderId);
            // A default with no configured model and no discovered local model skips the router
            // and goes to the legacy chain.
            if (configuredDefault is not null && ResolveConfiguredModelId(configuredDefault) is { } configuredModelId)
            {
                return ResolveConfiguredDefaultViaRouter(configuredDefault, configuredModelId, routePolicy, sessionId);
            }
        }

        return ResolveLegacyChain(preferredProviderId, attempts, agentPreference);
    }

    /// <summary>
    /// The model id a remembered preference should render with, or <c>null</c> if no model can be
    /// resolved. An explicit <see cref="AgentBackendPreference.ModelId"/> wins (concrete Codex
    /// choice); otherwise the provider's configured/discovered model is the safe fallback — so a
    /// preference that carries only an agent identity (e.g. OpenClaw <c>main</c>) still resolves.
    /// </summary>
    private string? ResolvePreferredModelId(AgentBackendPreference preference, AiProviderInfo provider)
    {
        if (!string.IsNullOrWhiteSpace(preference.ModelId))
        {
            return preference.ModelId.Trim();
        }

        return ResolveConfiguredModelId(provider);
    }

    /// <summary>
    /// Legacy order: explicit id, then the agent preference (only when no explicit id was given),
    /// then the settings default, then each API provider that needs a key and has one stored. The
    /// tried set stops a provider, matched case-insensitively on its canonical id, from being
    /// attempted twice.
    /// </summary>
    private AgentBackendResolution ResolveLegacyChain(
        string? preferredProviderId,
        List<AgentBackendAttempt> attempts,
        AgentBackendPreference? agentPreference = null)
    {
        bool hasExplicitUserBackendIntent = false;
        HashSet<string> tried = new(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(preferredProviderId))
        {
            hasExplicitUserBackendIntent = true;
            if (TryResolveProvider(preferredProviderId, "Preferred backend", true, attempts, tried) is { } selected)
            {
                return new AgentBackendResolution(selected, attempts);
            }
        }

        // A remembered, agent-supplied preference: honored only when no explicit or settings
        // backend was requested above, and only when the preferred provider is currently usable.
        // It never suppresses the local-API escalation below when it cannot resolve.
        if (string.IsNullOrWhiteSpace(preferredProviderId)
            && agentPreference is not null)
        {
            // A preference counts as intent only when it names an agent provider; an API-provider
            // preference does not.
            hasExplicitUserBackendIntent |= FindProvider(agentPreference.ProviderId) is { IsAgent: true };
            if (TryResolveProvider(
                    agentPreference.ProviderId,
                    AgentPreferredStrategy,
                    true,
                    attempts,
                    tried,
                    string.IsNullOrWhiteSpace(agentPreference.ModelId) ? null : agentPreference.ModelId.Trim()) is { } preferred)
            {
                return new AgentBackendResolution(preferred, attempts);
            }
        }

        string configuredDefault = _config!.DefaultProviderId;
        AiProviderInfo? configuredDefaultProvider = FindProvider(configuredDefault);
        if (configuredDefaultProvider is not null)
        {
            // A keyless API default may run because it was explicitly configured. A key-requiring
            // default sets no intent here; the key loop below does, if a key is stored.
            bool allowNoKeyLocalApi = configuredDefaultProvider is { IsApi: true, HasApiKey: false };
            hasExplicitUserBackendIntent |= configuredDefaultProvider.IsAgent || allowNoKeyLocalApi;
            if (TryResolveProvider(
                    configuredDefault,
                    "AI settings default backend",
                    allowNoKeyLocalApi,
                    attempts,
                    tried) is { } configured)
            {
                return new AgentBackendResolution(configured, attempts);
            }
        }
        else if (!string.IsNullOrWhiteSpace(configuredDefault))
        {
            // An unknown, non-blank default counts as intent and is recorded. A blank default
            // records nothing.
            hasExplicitUserBackendIntent = true;
            attempts.Add(new AgentBackendAttempt(
                "AI settings default backend",
                configuredDefault,
                configuredDefault,
                false,
                "This provider was not found.",
                null));
        }

        foreach (AiProviderInfo provider in _config.AvailableProviders
            .Where(provider => provider.IsApi && provider.HasApiKey))
        {
            // HasApiKey means the provider needs a key; the stored key must also be non-blank.
            // Providers already tried are skipped by TryResolveProvider.
            if (!string.IsNullOrWhiteSpace(_config.GetApiKey(provider.Id)))
            {
                hasExplicitUserBackendIntent = true;
                if (TryResolveProvider(provider.Id, "AI API key backend", false, attempts, tried) is { } apiConfigured)
                {
                    return new AgentBackendResolution(apiConfigured, attempts);
                }
            }
        }

        // The trailing flag is true only when no step showed explicit backend intent. For example,
        // with no preference, a blank default and no stored keys, attempts is empty and the flag
        // is true.
        return new AgentBackendResolution(null, attempts, !hasExplicitUserBackendIntent);
    }

    private static bool IsAutoProviderId(string? providerId) =>
        string.Equals(providerId?.Trim(), AutoProviderId, StringComparison.OrdinalIgnoreCase);

    private AgentBackendResolution ResolveAutoViaRouter(BrinoRexModels.BrinoRexRoutePolicy routePolicy, string? sessionId)
    {
        List<AgentBackendAttempt> attempts = [];
        var request = BuildRouteRequest(BrinoRexModels.BrinoRexModelSelectionSource.Auto, null, null, routePolicy, sessionId);
        BrinoRexModels.BrinoRexModelRouteDecision? decision = TryRoute(request, "Auto model route", attempts);
        AgentBackendSelection? selection = decision is null
            ? null
            : TrySelectRoutedCandidate(decision.Candidates, request, "Auto model route", allowKeylessLocal: true, attempts);
        return new AgentBackendResolution(selection, attempts);
    }

    private AgentBackendResolution ResolveExplicitUserViaRouter(
        string preferredProviderId,
        BrinoRexModels.BrinoRexRoutePolicy routePolicy,
        string? sessionId,
        string? preferredModelId = null)
    {
        List<AgentBackendAttempt> attempts = [];
        AiProviderInfo? provider = FindProvider(preferredProviderId);
        if (provider is null)
        {
            attempts.Add(new AgentBackendAttempt("Preferred backend", preferredProviderId, preferredProviderId, false, "This provider was not found.", null));
            return new AgentBackendResolution(null, attempts);
        }

        // Agent providers bypass the router entirely.
        if (provider.IsAgent)
        {
            return new AgentBackendResolution(TryResolveCliProvider(provider, "Preferred backend", attempts), attempts);
        }

        if (!provider.IsApi)
        {
            attempts.Add(new AgentBackendAttempt("Preferred backend", provider.Id, provider.Name, false, "Unsupported provider type.", null));
            return new AgentBackendResolution(null, attempts);
        }

        AgentBackendSelection? selection = null;
        bool routed = false;
        // A whitespace-only explicit model counts as absent. Otherwise it is trimmed; without one,
        // the configured or discovered model is used.
        string? requestedModelId = string.IsNullOrWhiteSpace(preferredModelId)
            ? ResolveConfiguredModelId(provider)
            : preferredModelId.Trim();
        if (requestedModelId is not null)
        {
            // Explicit IDs are users' requested models. Local backends may discover none of
            // them from GET /models (model-less/forced servers), so this path deliberately
            // avoids a catalog-tuple gate and lets ResolveChatContext own launchability.
            BrinoRexModels.BrinoRexModelRouteRequest request = BuildRouteRequest(BrinoRexModels.BrinoRexModelSelectionSource.ExplicitUser, provider.Id, requestedModelId, routePolicy, sessionId);
            BrinoRexModels.BrinoRexModelRouteDecision? decision = TryRoute(request, "Preferred backend", attempts);
            // Only the router's first candidate is tried, so an explicit pick is never swapped for
            // another provider further down the list.
            if (decision?.Candidates is { Count: > 0 })
            {
                routed = true;
                selection = TrySelectRoutedCandidate(
                    [decision.Candidates[0]],
                    request,
                    "Preferred backend",
                    allowKeylessLocal: true,
                    attempts);
            }
        }

        // This runs when no model could be resolved, or the router threw or returned nothing.
        // Keyless local is allowed because the user named this provider; a null model then falls
        // back to the configured model.
        if (!routed)
        {
            selection = TryResolveApiProvider(provider, "Preferred backend", true, attempts, requestedModelId);
        }

        return new AgentBackendResolution(selection, attempts);
    }

    private AgentBackendResolution ResolveConfiguredDefaultViaRouter(
        AiProviderInfo provider,
        string modelId,
        BrinoRexModels.BrinoRexRoutePolicy routePolicy,
        string? sessionId,
        string strategy = "AI settings default backend",
        string targetNoun = "Configured default",
        AgentBackendPreference? legacyAgentPreference = null)
    {
        List<AgentBackendAttempt> attempts = [];
        string? cliFailureReason = null;

        // CLI providers are not projected into the API model catalog (SPEC-093 2026-05-28), so a
        // CLI default that cannot launch must degrade *within the same tier* — never by laundering
        // an API provider and its remembered model through the explicit-route path.
        if (provider.IsAgent)
        {
            if (TryResolveCliProvider(provider, strategy, attempts) is { } cli)
            {
                return new AgentBackendResolution(cli with { ModelId = modelId }, attempts);
            }

            // The handoff always succeeds, so this point is reached only when the runtime is
            // missing or reports unavailable, or the OpenClaw context can't be built. The last
            // failed attempt carries that reason.
            cliFailureReason = attempts.LastOrDefault(a => !a.Succeeded)?.Reason
                ?? "Local CLI agent is currently unavailable.";
        }

        // The router is consulted even after an agent default fails, but only API candidates can
        // be selected from its answer.
        BrinoRexModels.BrinoRexModelRouteRequest request = BuildRouteRequest(
            BrinoRexModels.BrinoRexModelSelectionSource.PersistedDefault,
            provider.Id,
            modelId,
            routePolicy,
            sessionId);
        BrinoRexModels.BrinoRexModelRouteDecision? decision = TryRoute(request, strategy, attempts);

        // An API-provider default whose configured model is absent from the catalog must not
        // silently lose its API route. SPEC-093's current "structural sources" do not project
        // API-provider models, so the catalog can legitimately miss a useful default/agent
        // target. "Absent" requires a real catalog consult: with no catalog, or a degraded
        // (unknown) catalog, the candidate is unknown rather than absent — keep the blocking
        // route failure instead of routing around it (Gate G).
        if (provider.IsApi
            && !DecisionContainsTarget(decision, provider.Id, modelId)
            && IsCatalogMiss(provider.Id, modelId)
            && TryResolveApiProvider(provider, strategy, allowNoKeyLocalApi: true, attempts, modelId) is { } direct)
        {
            return new AgentBackendResolution(direct, attempts);
        }

        // An empty decision falls through to the legacy chain and reuses the same attempts list,
        // so the caller sees both the router failure and the legacy steps.
        if (decision is null || decision.Candidates.Count is 0)
        {
            // Useful/ready provider defaults are explicit user backend intents. Technical
            // first-backend resolution still hides non-useful configured defaults (for example
            // OpenClaw with no endpoint), but must not throw away explicit available alternatives.
            return ResolveLegacyChain(null, attempts, legacyAgentPreference);
        }

        // Keyless local candidates are allowed only when the default itself is a keyless API
        // provider.
        bool allowKeylessLocal = provider is { IsApi: true, HasApiKey: false };
        AgentBackendSelection? selection = TrySelectRoutedCandidate(decision.Candidates, request, strategy, allowKeylessLocal, attempts);
        if (selection is null)
        {
            // With no selection, the trailing flag is true unless the default is an agent provider
            // or some key-requiring API provider has a stored key.
            return new AgentBackendResolution(null, attempts, !HasExplicitBackendIntentForDefault(provider));
        }

        // Why: when the configured default couldn't launch directly (e.g. a
        // CLI provider whose local binary is unavailable), surface why the
        // user is being routed elsewhere — otherwise they chase the wrong
        // failure (the explicit route's HasApiKey rejection) instead of
        // fixing the default. Only when the effective backend actually
        // differs from the configured default.
        string? degradeReason = ComposeConfiguredDefaultDegradeReason(
            provider, modelId, decision, selection, cliFailureReason, targetNoun);

        return new AgentBackendResolution(selection, attempts, DegradeReason: degradeReason);
    }

    private bool HasExplicitBackendIntentForDefault(AiProviderInfo defaultProvider)
    {
        return defaultProvider.IsAgent || (_config?.AvailableProviders.Any(p => p is { IsApi: true, HasApiKey: true }
            && !string.IsNullOrWhiteSpace(_config.GetApiKey(p.Id))) ?? false);
    }

    /// <summary>
    /// The user-facing reason the configured default could not serve its own target,
    /// or <c>null</c> when the default is itself the effective backend.
    /// </summary>
    private string? ComposeConfiguredDefaultDegradeReason(
        AiProviderInfo provider,
        string modelId,
        BrinoRexModels.BrinoRexModelRouteDecision decision,
        AgentBackendSelection selection,
        string? cliFailureReason,
        string targetNoun = "Configured default")
    {
        // The default counts as served only for an API provider whose exact model id matched
        // (ordinal, case-sensitive). An agent default always produces a reason when anything is
        // selected here.
        bool sameAsDefault = provider.IsApi
            && string.Equals(selection.ProviderId, provider.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(selection.ModelId, modelId, StringComparison.Ordinal);
        if (sameAsDefault)
        {
            return null;
        }

        // This is true when the router's top pick is what got selected, comparing providers
        // through aliases and models ordinally.
        bool policyDirectedAlternative = decision.Candidates.Count > 0
            && NextUIAIProviderIdAliases.AreEquivalent(decision.Candidates[0].ProviderId, selection.ProviderId)
            && string.Equals(decision.Candidates[0].ModelId, selection.ModelId, StringComparison.Ordinal);

        // When the router has policy verdicts and picked a *different* candidate, explain that
        // verdict rather than tunnelling through the catalog-broken text below.
        if (provider.IsApi
            && decision is { IsDegraded: true, DegradeReason: not null }
            && policyDirectedAlternative)
        {
            return decision.DegradeReason;
        }

        string targetLabel = provider.IsAgent
            ? provider.Name
            : provider.Id + "/" + modelId;
        // Priority is the CLI failure, then "not routable" for a degraded decision, then the
        // chat-context explanation. Example: default p/m1 with no key, selection q/m2 gives
        // "Configured default 'p/m1' is unavailable (No API key configured.); using 'q/m2'
        // instead."
        string blockedReason = cliFailureReason
            ?? (decision.IsDegraded ? "not routable" : ExplainChatContextFailure(provider));

        return $"{targetNoun} '{targetLabel}' is unavailable ({blockedReason}); " +
            $"using '{selection.ProviderId}/{selection.ModelId}' instead.";
    }

    private AgentBackendSelection? TrySelectRoutedCandidate(
        IReadOnlyList<BrinoRexModels.BrinoRexModelCandidate> candidates,
        BrinoRexModels.BrinoRexModelRouteRequest request,
        string strategy,
        bool allowKeylessLocal,
        List<AgentBackendAttempt> attempts)
    {
        // Candidates are walked in router order and the first that assembles a chat context wins.
        // Every rejection is recorded as an attempt.
        foreach (BrinoRexModels.BrinoRexModelCandidate candidate in candidates)
        {
            AiProviderInfo? provider = FindProvider(candidate.ProviderId);
            if (provider is null || !provider.IsApi)
            {
                attempts.Add(new AgentBackendAttempt(
                    strategy,
                    candidate.ProviderId,
                    $"{candidate.ProviderId}/{candidate.ModelId}",
                    false,
                    provider is null ? "This provider was not found." : "Not an API provider.",
                    null));
                continue;
            }

            // A keyless provider is let through when the caller allows it, or when the candidate
            // came from live local discovery. A key-requiring provider passes here and has its
            // stored key checked in ResolveChatContext.
            if (!allowKeylessLocal && !provider.HasApiKey && !IsDiscoveredKeylessLocalCandidate(provider, candidate))
            {
                attempts.Add(new AgentBackendAttempt(
                    strategy,
                    provider.Id,
                    $"{provider.Name} · {candidate.ModelId}",
                    false,
                    "This local API provider wasn't explicitly selected; skipping the keyless local endpoint.",
                    null));
                continue;
            }

            BrinoRexChatHarnessContext? context = ResolveChatContext(provider, candidate.ModelId);
            if (context is null)
            {
                attempts.Add(new AgentBackendAttempt(
                    strategy,
                    provider.Id,
                    $"{provider.Name} · {candidate.ModelId}",
                    false,
                    ExplainChatContextFailure(provider),
                    null));
                continue;
            }

            AgentBackendSelection selection = new(context.HarnessId, provider.Id, context.Model)
            {
                RoutedCandidate = candidate,
                RouteRequest = request
            };
            attempts.Add(new AgentBackendAttempt(
                strategy,
                provider.Id,
                $"{provider.Name} · {context.Model}",
                true,
                $"endpoint={context.Endpoint}; model={context.Model}",
                selection.HarnessId));
            return selection;
        }

        return null;
    }

    /// <summary>
    /// Positively identifies a discovery-only keyless local API candidate. Remote or empty-catalog sources
    /// deliberately do not satisfy this: the historical crash-only keyless-local fallback remains opt-in.
    /// </summary>
    private static bool IsDiscoveredKeylessLocalCandidate(
        AiProviderInfo provider,
        BrinoRexModels.BrinoRexModelCandidate candidate)
    {
        // The source metadata must be exactly "dynamic" (ordinal); a non-string JSON value reads
        // as null and fails.
        return provider is { IsApi: true, HasApiKey: false }
            && candidate.Descriptor.IsLocal
            && string.Equals(
                ReadStringMetadata(candidate.Descriptor.Metadata, "brinorex.catalog.source"),
                "dynamic",
                StringComparison.Ordinal);
    }

    private static string? ReadStringMetadata(
        IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode> metadata,
        string key) =>
        metadata.TryGetValue(key, out System.Text.Json.Nodes.JsonNode? value)
            && value is System.Text.Json.Nodes.JsonValue jsonValue
            && jsonValue.TryGetValue<string>(out string? text)
            ? text
            : null;

    /// <summary>True when the decision's candidate set contains the given provider/model pair.</summary>
    private static bool DecisionContainsTarget(
        BrinoRexModels.BrinoRexModelRouteDecision? decision, string? providerId, string? modelId) =>
        decision is not null && decision.Candidates.Any(candidate =>
            NextUIAIProviderIdAliases.AreEquivalent(candidate.ProviderId, providerId)
            && string.Equals(candidate.ModelId, modelId, StringComparison.Ordinal));

    /// <summary>
    /// Whether the catalog positively does not (yet) know the provider/model. Requires a real
    /// consultation: a null catalog, or failed discovery holding only the structural preflight set,
    /// yields a degraded (unknown) catalog, so the target is *unknown* rather than absent and
    /// Gate-G keeps those routes fail-closed.
    /// </summary>
    private bool IsCatalogMiss(string? providerId, string? modelId)
    {
        // With no catalog the target is unknown, not missing, so this returns false.
        if (_modelCatalog is null)
        {
            return false;
        }

        // Every alias spelling is looked up, and any hit means not a miss. Each lookup blocks
        // until it completes. If no spellings are yielded, the target counts as a miss.
        foreach (string spelling in NextUIAIProviderIdAliases.SpellingsOf(providerId))
        {
            BrinoRexModels.BrinoRexModelCandidate? found = WaitSynchronously(
                _modelCatalog.FindAsync(spelling, modelId));
            if (found is not null)
            {
                return false;
            }
        }
        return true;
    }

    private string? ResolveConfiguredModelId(AiProviderInfo provider)
    {
        // A non-blank configured model is returned as stored. Only local OpenAI-compatible
        // providers fall back to a discovered model.
        string? configured = _config!.GetModel(provider.Id);
        return !string.IsNullOrWhiteSpace(configured)
            ? configured
            : ResolveDiscoveredLocalModelId(provider);
    }

    private string? ResolveDiscoveredLocalModelId(AiProviderInfo provider)
    {
        if (_modelCatalog is null || !IsLocalOpenAICompatibleProvider(provider))
        {
            return null;
        }

        // This is only used for explicit user targets/preferences. Automatic routing gets the
        // same candidates through BrinoRexModelRouter and its capability/policy gates. Prefer
        // provider discovery order (or the server's first model) over lexical sorting so a
        // common id such as "gpt-oss-20b" outranks prompt-injection-hardened "gpt-oss-safeguard-20b".
        IReadOnlyList<BrinoRexModels.BrinoRexModelCandidate> candidates = WaitSynchronously(
            _modelCatalog.ListAsync());
        // Example: discovery order 0 for "b", 1 for "a", none for "c" picks "b". A missing or
        // unparsable order sorts last, and ties break on the ordinal model id.
        return candidates
            .Where(candidate => NextUIAIProviderIdAliases.AreEquivalent(candidate.ProviderId, provider.Id)
                && candidate.Descriptor.IsLocal
                && string.Equals(
                    ReadStringMetadata(candidate.Descriptor.Metadata, "brinorex.catalog.source"),
                    "dynamic",
                    StringComparison.Ordinal))
            .OrderBy(candidate => ReadIntMetadata(candidate.Descriptor.Metadata, "brinorex.catalog.discoveryOrder")
                ?? int.MaxValue)
            .ThenBy(candidate => candidate.ModelId, StringComparer.Ordinal)
            .Select(candidate => candidate.ModelId)
            .FirstOrDefault();
    }

    private static int? ReadIntMetadata(
        IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode> metadata,
        string key)
    {
        if (!metadata.TryGetValue(key, out System.Text.Json.Nodes.JsonNode? value)
            || value is not System.Text.Json.Nodes.JsonValue jsonValue)
        {
            return null;
        }

        // Both a JSON number and a numeric string such as "3" are accepted.
        if (jsonValue.TryGetValue(out int intValue))
        {
            return intValue;
        }

        return jsonValue.TryGetValue(out string? stringValue)
            && int.TryParse(stringValue, out int parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// Every route request requires tool calling.
    /// </summary>
    private static BrinoRexModels.BrinoRexModelRouteRequest BuildRouteRequest(
        BrinoRexModels.BrinoRexModelSelectionSource source,
        string? providerId,
        string? modelId,
        BrinoRexModels.BrinoRexRoutePolicy routePolicy,
        string? sessionId) =>
        new()
        {
            Source = source,
            ExplicitProviderId = providerId,
            ExplicitModelId = modelId,
            Policy = routePolicy,
            Requirements = new BrinoRexModels.BrinoRexModelRequirements { RequiresToolCalling = true },
            SessionId = sessionId
        };

    /// <summary>
    /// This blocks the calling thread until the ValueTask finishes. Converting it with AsTask
    /// consumes the ValueTask exactly once.
    /// </summary>
    private static T WaitSynchronously<T>(ValueTask<T> task) => task.AsTask().GetAwaiter().GetResult();

    private BrinoRexModels.BrinoRexModelRouteDecision? TryRoute(
        BrinoRexModels.BrinoRexModelRouteRequest request,
        string strategy,
        List<AgentBackendAttempt> attempts)
    {
        try
        {
            return WaitSynchronously(_modelRouter!.RouteAsync(request));
        }
        catch (BrinoRexModels.BrinoRexModelRouteException ex)
        {
            // Example message: "No route. Candidates: a; b". Exceptions other than these two
            // propagate to the caller.
            string message = ex.Attempts.Count is 0
                ? ex.Message
                : ex.Message + " Candidates: " + string.Join("; ", ex.Attempts);
            attempts.Add(new AgentBackendAttempt(strategy, request.ExplicitProviderId, "Model router", false, message, null));
            return null;
        }
        catch (ArgumentException ex)
        {
            attempts.Add(new AgentBackendAttempt(strategy, request.ExplicitProviderId, "Model router", false, ex.Message, null));
            return null;
        }
    }

    private AgentBackendSelection? TryResolveProvider(
        string providerId,
        string strategy,
        bool allowNoKeyLocalApi,
        List<AgentBackendAttempt> attempts,
        HashSet<string> tried,
        string? modelOverride = null)
    {
        AiProviderInfo? provider = FindProvider(providerId);
        if (provider is null)
        {
            // An unknown id is recorded once per raw spelling; blank ids are skipped silently.
            if (!string.IsNullOrWhiteSpace(providerId) && tried.Add(providerId))
            {
                attempts.Add(new AgentBackendAttempt(strategy, providerId, providerId, false, "This provider was not found.", null));
            }

            return null;
        }

        // An id already tried returns null without adding a new attempt.
        if (!tried.Add(provider.Id))
        {
            return null;
        }

        if (provider.IsAgent)
        {
            return TryResolveCliProvider(provider, strategy, attempts);
        }

        if (provider.IsApi)
        {
            return TryResolveApiProvider(provider, strategy, allowNoKeyLocalApi, attempts, modelOverride);
        }

        attempts.Add(new AgentBackendAttempt(strategy, provider.Id, provider.Name, false, "Unsupported provider type.", null));
        return null;
    }

    private AgentBackendSelection? TryResolveCliProvider(
        AiProviderInfo provider,
        string strategy,
        List<AgentBackendAttempt> attempts)
    {
        if (IsOpenClawProvider(provider.Id))
        {
            return TryResolveOpenClawProvider(provider, strategy, attempts);
        }

        // A blocked direct launch records a failed attempt and then returns the gateway handoff,
        // so a blocked CLI provider still yields a selection. This check runs before the runtime
        // check, so the handoff needs no runtime.
        bool canLaunch = CanLaunchDirectLocalCli(provider, out string launchReason);
        if (!canLaunch)
        {
            attempts.Add(new AgentBackendAttempt(
                strategy,
                provider.Id,
                provider.Name,
                false,
                launchReason,
                HarnessIdFor(provider.Id)));
            return ResolveGatewayHostedCliHandoff(provider, strategy, attempts);
        }

        if (_runtime is null)
        {
            attempts.Add(new AgentBackendAttempt(strategy, provider.Id, provider.Name, false, "Local CLI agent runtime is not registered.", null));
            return null;
        }

        string? commandPath = _config?.GetCommandPath(provider.Id);
        AiAgentRuntimeStatus status = _runtime.GetStatus(provider, commandPath);
        if (!status.IsAvailable)
        {
            attempts.Add(new AgentBackendAttempt(strategy, provider.Id, provider.Name, false, status.Reason ?? "Local CLI agent is currently unavailable.", HarnessIdFor(provider.Id)));
            return null;
        }

        AgentBackendSelection selection = new(HarnessIdFor(provider.Id), provider.Id, ResolveConfiguredModelId(provider));
        attempts.Add(new AgentBackendAttempt(strategy, provider.Id, provider.Name, true, status.Version, selection.HarnessId));
        return selection;
    }

    private bool CanLaunchDirectLocalCli(AiProviderInfo provider, out string reason)
    {
        AgentProcessLaunchDecision decision = _agentProcessLaunchPolicy.Evaluate(provider);
        reason = decision.Reason;
        return decision.CanLaunch;
    }

    private AgentBackendSelection? ResolveGatewayHostedCliHandoff(
        AiProviderInfo blockedProvider,
        string strategy,
        List<AgentBackendAttempt> attempts)
    {
        // Keep the selected CLI provider instead of silently declaring InvitationRequired.
        // The Gateway endpoint can still carry orchestration/tool authority while the concrete
        // Codex/Claude/etc. process is launched by an available Gateway host. We do not reroute
        // to an arbitrary model here; callers must discover/configure a Gateway host.
        AgentBackendSelection selection = new(
            GatewayHostedCliHarnessIdFor(blockedProvider.Id),
            blockedProvider.Id,
            ResolveConfiguredModelId(blockedProvider));
        attempts.Add(new AgentBackendAttempt(
            strategy,
            blockedProvider.Id,
            $"{blockedProvider.Name} via Gateway-hosted CLI",
            true,
            "Direct local CLI launch is blocked in this host; preserving the CLI provider for Gateway-hosted execution. " +
            "Start/configure the BrinoRex Gateway companion if no hosted Gateway is reachable. " +
            "See docs/agents/BRINOREX-GATEWAY-SETUP.md.",
            selection.HarnessId));
        return selection;
    }

    /// <summary>
    /// This id ignores the structured-CLI setting and factory presence, unlike HarnessIdFor. Any of
    /// the four structured-protocol ids gets the structured prefix.
    /// </summary>
    private static string GatewayHostedCliHarnessIdFor(string providerId)
    {
        return HasStructuredCliProtocol(providerId)
            ? StructuredCliHarnessIdPrefix + providerId
            : CliHarnessIdPrefix + providerId;
    }

    private AgentBackendSelection? TryResolveOpenClawProvider(
        AiProviderInfo provider,
        string strategy,
        List<AgentBackendAttempt> attempts)
    {
        if (!TryBuildOpenClawContext(provider.Id, out BrinoRexOpenClawHarnessContext? context, out string? failureReason))
        {
            attempts.Add(new AgentBackendAttempt(
                strategy,
                provider.Id,
                provider.Name,
                false,
                failureReason,
                OpenClawHarnessIdPrefix + provider.Id));
            return null;
        }

        AgentBackendSelection selection = new(context!.HarnessId, provider.Id, ResolveConfiguredModelId(provider));
        attempts.Add(new AgentBackendAttempt(
            strategy,
            provider.Id,
            provider.Name,
            true,
            $"endpoint={context.Endpoint}",
            selection.HarnessId));
        return selection;
    }

    private AgentBackendSelection? TryResolveApiProvider(
        AiProviderInfo provider,
        string strategy,
        bool allowNoKeyLocalApi,
        List<AgentBackendAttempt> attempts,
        string? modelOverride = null)
    {
        if (!allowNoKeyLocalApi && !provider.HasApiKey)
        {
            // Discovery probe success is evidence of "working at probe time", not proof of
            // "safe background presence": a same-device proxy (new-api/one-api/LiteLLM),
            // wrong-port listener or LAN box responds to /models without project secrets,
            // and the old optimistic-local heuristic launched its autoselected model with
            // caller-controlled prompt/tool data. Default: a no-key local API backend must
            // be the EXPLICITLY configured provider (allowNoKeyLocalApi) or the routed
            // explicit candidate.
            attempts.Add(new AgentBackendAttempt(
                strategy,
                provider.Id,
                provider.Name,
                false,
                "This local API provider wasn't explicitly selected; skipping the keyless local endpoint.",
                null));
            return null;
        }

        BrinoRexChatHarnessContext? context = ResolveChatContext(provider, modelOverride);
        if (context is null)
        {
            attempts.Add(new AgentBackendAttempt(strategy, provider.Id, provider.Name, false, ExplainChatContextFailure(provider), null));
            return null;
        }

        // The default tool cap is applied only on this direct path.
        AgentBackendSelection selection = new(context.HarnessId, provider.Id, context.Model)
        {
            MaxModelTools = ResolveDefaultMaxModelTools(provider)
        };
        attempts.Add(new AgentBackendAttempt(
            strategy,
            provider.Id,
            $"{provider.Name} · {context.Model}",
            true,
            $"endpoint={context.Endpoint}; model={context.Model}",
            selection.HarnessId));
        return selection;
    }

    private BrinoRexChatHarnessContext? ResolveChatContext(AiProviderInfo? provider, string? modelOverride = null)
    {
        // A context needs config, a chat factory, an API provider, an endpoint, a key when one is
        // required, and a model.
        if (_config is null || _chatHarnessFactory is null || provider is null || !provider.IsApi)
        {
            return null;
        }

        string? endpoint = ResolveEndpoint(provider);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return null;
        }

        string? apiKey = _config.GetApiKey(provider.Id);
        if (provider.HasApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        // Explicit selection may name a model the server has not advertised yet (forced-load
        // backends: Ollama /api/chat, LM Studio, llama.cpp GGUF). Prefer that name; preserve
        // the configured/discovered id when no explicit target was requested.
        string? model = string.IsNullOrWhiteSpace(modelOverride)
            ? _config.GetModel(provider.Id)
            : modelOverride;
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        return new BrinoRexChatHarnessContext(
            ChatHarnessIdPrefix + provider.Id,
            provider.Id,
            endpoint,
            string.IsNullOrWhiteSpace(apiKey) ? null : apiKey,
            model);
    }

    /// <summary>
    /// This mirrors ResolveChatContext's checks in the same order, but tests the configured model
    /// rather than any override. The final text is returned when every check passes.
    /// </summary>
    private string ExplainChatContextFailure(AiProviderInfo provider)
    {
        if (_config is null)
        {
            return "AI config service is not registered.";
        }

        if (_chatHarnessFactory is null)
        {
            return "OpenAI-compatible chat harness is not registered.";
        }

        if (string.IsNullOrWhiteSpace(ResolveEndpoint(provider)))
        {
            return "No API endpoint configured.";
        }

        string? apiKey = _config.GetApiKey(provider.Id);
        if (provider.HasApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            return "No API key configured.";
        }

        if (string.IsNullOrWhiteSpace(_config.GetModel(provider.Id)))
        {
            return "No model configured.";
        }

        return "Could not assemble the API backend.";
    }

    /// <summary>
    /// Local OpenAI-compatible providers get the <see cref="LocalChatMaxModelTools"/> tool cap;
    /// other providers get no default cap.
    /// </summary>
    private static int? ResolveDefaultMaxModelTools(AiProviderInfo provider)
    {
        if (!IsLocalOpenAICompatibleProvider(provider))
        {
            return null;
        }

        return LocalChatMaxModelTools;
    }

    /// <summary>
    /// A keyless API provider counts as local, and so do the two named ids even when they carry a
    /// key.
    /// </summary>
    private static bool IsLocalOpenAICompatibleProvider(AiProviderInfo provider) =>
        provider.IsApi
        && (!provider.HasApiKey
            || string.Equals(provider.Id, "ollama", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider.Id, "lmstudio", StringComparison.OrdinalIgnoreCase));

    private string? ResolveEndpoint(AiProviderInfo provider)
    {
        string? configured = _config!.GetEndpoint(provider.Id);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        // Only the "openai" id has a fallback endpoint; others need one configured.
        return string.Equals(provider.Id, "openai", StringComparison.OrdinalIgnoreCase)
            ? OpenAiOfficialEndpoint
            : null;
    }

    private BrinoRexCliAgentHarness CreateCliHarness(AiProviderInfo provider)
    {
        // The provider is captured, but settings are read on each run, so changes apply to the
        // next turn.
        return new BrinoRexCliAgentHarness(
            CliHarnessIdPrefix + provider.Id,
            (turn, cancellationToken) => RunCliStream(provider, turn, cancellationToken));
    }

    private IAsyncEnumerable<AiAgentRunEvent> RunCliStream(
        AiProviderInfo provider,
        BrinoRexPreparedAgentTurn turn,
        CancellationToken cancellationToken)
    {
        IAiConfigService config = _config!;
        AiAgentRunRequest request = new(
            provider,
            BuildPrompt(turn),
            config.GetModel(provider.Id),
            config.GetCommandPath(provider.Id),
            config.GetWorkingDirectory(provider.Id),
            config.GetPermissionMode(provider.Id));

        return _runtime!.RunStreamingAsync(request, cancellationToken);
    }

    /// <summary>
    /// Example: system " S " and one message " hi " with role R gives "S\n\nR: hi". Historical
    /// messages carry no role prefix, and blank contents are skipped.
    /// </summary>
    private static string BuildPrompt(BrinoRexPreparedAgentTurn turn)
    {
        System.Text.StringBuilder builder = new();
        if (!string.IsNullOrWhiteSpace(turn.SystemPrompt))
        {
            builder.Append(turn.SystemPrompt.Trim()).Append("\n\n");
        }

        foreach (BrinoRexAgentMessage message in turn.Messages)
        {
            if (string.IsNullOrWhiteSpace(message.Content))
            {
                continue;
            }

            if (message.Role == BrinoRexAgentRole.Historical)
            {
                builder.Append(message.Content.Trim()).Append('\n');
            }
            else
            {
                builder.Append(message.Role).Append(": ").Append(message.Content.Trim()).Append('\n');
            }
        }

        string prompt = builder.ToString().Trim();
        // When everything is blank, the raw, untrimmed user message is sent.
        return string.IsNullOrEmpty(prompt) ? turn.Input.UserMessage.Content : prompt;
    }

    /// <summary>
    /// This returns the first alias-equivalent provider, or null without config.
    /// </summary>
    private AiProviderInfo? FindProvider(string providerId) =>
        _config?.AvailableProviders.FirstOrDefault(provider => NextUIAIProviderIdAliases.AreEquivalent(provider.Id, providerId));
}
