/*
 * Holds at most one test session snapshot, replaced whole under one lock at every change, and
 * answers capability questions in two steps. Describe gets a provider's status, or an unsupported
 * descriptor when no provider is registered, and Decide turns that status, with the session's
 * mode, policies and overrides, into an allowed or blocked decision. Start, ConfigureCapabilities
 * and End change the session. Preflight and DescribeTargetCapabilities report decisions, and
 * Preflight also counts itself. InvokeAsync decides, counts the use and reaches the provider only
 * for a real call. A stored session counts as active only until End sets EndedAtUtc, and every
 * call reads the active one afresh.
 */
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The capability kernel: holds the diagnostics test session and decides, under its mode and
/// policies, whether each capability call runs fake, as a fixture, for real, or not at all.
/// </summary>
public sealed class DiagnosticsTestSessionService : IDiagnosticsTestSessionService
{
    /// <summary>
    /// These strings fill SystemCapabilityDecision.Decision; RecordUsage compares against the
    /// attendedPrompt and wouldPromptBlocked values to pick which counters change.
    /// </summary>
    private const string DecisionFake = "fake";
    private const string DecisionFixture = "fixture";
    private const string DecisionReal = "real";
    private const string DecisionAttendedPrompt = "attendedPrompt";
    private const string DecisionWouldPromptBlocked = "wouldPromptBlocked";
    private const string DecisionAttendedOnlyBlocked = "attendedOnlyBlocked";
    private const string DecisionFailFast = "failFast";

    /// <summary>
    /// Keyed by each provider's own CapabilityId with ordinal comparison; a later provider with the
    /// same id replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, ISystemCapabilityProvider> _providers = new(StringComparer.Ordinal);
    /// <summary>
    /// Passed to every provider context and reported by GetCapabilities.
    /// </summary>
    private readonly string _platform;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _session. Monitor locks are reentrant, so ActiveSession can take this lock again
    /// inside an outer lock on the same thread, as ConfigureCapabilities, End and UpdateTelemetry
    /// do.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The last session started; it stays readable after End, with EndedAtUtc set.
    /// </summary>
    private DiagnosticsTestSessionSnapshot? _session;

    public DiagnosticsTestSessionService(
        IEnumerable<ISystemCapabilityProvider> providers,
        string platform,
        TimeProvider? timeProvider = null)
    {
        foreach (var provider in providers)
        {
            _providers[provider.CapabilityId] = provider;
        }

        _platform = platform;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public bool HasActiveTestSession => ActiveSession is not null;

    private DiagnosticsTestSessionSnapshot? ActiveSession
    {
        get
        {
            lock (_gate)
            {
                return _session is { EndedAtUtc: null } ? _session : null;
            }
        }
    }

    private DateTime UtcNow => _timeProvider.GetUtcNow().UtcDateTime;

    public SystemCapabilitiesResponse GetCapabilities()
    {
        var session = ActiveSession;
        // With no active session the id is empty, capabilities are described without a session,
        // and telemetry is null.
        return new SystemCapabilitiesResponse(_platform, session?.SessionId ?? "", DescribeAll(session), session?.Telemetry);
    }

    /// <summary>
    /// Null when no session was ever started.
    /// </summary>
    public DiagnosticsTestSessionSnapshot GetCurrentSession()
    {
        lock (_gate)
        {
            return _session!;
        }
    }

    /// <summary>
    /// Policies the request leaves empty take the mode's own; a new session replaces the previous one.
    /// </summary>
    public DiagnosticsTestSessionStartResult Start(DiagnosticsTestSessionStartRequest request)
    {
        // A blank mode means UnattendedSafe. The switch compares the trimmed text exactly, so a
        // mode that differs only in case is rejected.
        var mode = Normalize(request?.Mode) ?? DiagnosticsTestSessionModes.UnattendedSafe;
        (string Permission, string Capability)? defaults = mode switch
        {
            DiagnosticsTestSessionModes.UnattendedSafe => (DiagnosticsTestSessionPermissionPolicies.NoPrompt, DiagnosticsTestSessionCapabilityPolicies.FakeWhenAvailable),
            DiagnosticsTestSessionModes.UnattendedPreauthorized => (DiagnosticsTestSessionPermissionPolicies.PreauthorizedOnly, DiagnosticsTestSessionCapabilityPolicies.RealWhenGrantedOtherwiseFailFast),
            DiagnosticsTestSessionModes.AttendedReal => (DiagnosticsTestSessionPermissionPolicies.AllowPromptWhenAttended, DiagnosticsTestSessionCapabilityPolicies.PreferReal),
            _ => null,
        };
        if (defaults is null)
        {
            return new DiagnosticsTestSessionStartResult(false, Error: $"Test session mode '{mode}' is not supported.");
        }

        // An explicit policy may pair with any mode, but it must be one of the three known values,
        // again compared exactly.
        var permissionPolicy = Normalize(request?.PermissionPolicy) ?? defaults.Value.Permission;
        if (permissionPolicy is not (DiagnosticsTestSessionPermissionPolicies.NoPrompt or DiagnosticsTestSessionPermissionPolicies.PreauthorizedOnly or DiagnosticsTestSessionPermissionPolicies.AllowPromptWhenAttended))
        {
            return new DiagnosticsTestSessionStartResult(false, Error: $"Permission policy '{permissionPolicy}' is not supported.");
        }

        var capabilityPolicy = Normalize(request?.CapabilityPolicy) ?? defaults.Value.Capability;
        if (capabilityPolicy is not (DiagnosticsTestSessionCapabilityPolicies.FakeWhenAvailable or DiagnosticsTestSessionCapabilityPolicies.RealWhenGrantedOtherwiseFailFast or DiagnosticsTestSessionCapabilityPolicies.PreferReal))
        {
            return new DiagnosticsTestSessionStartResult(false, Error: $"Capability policy '{capabilityPolicy}' is not supported.");
        }

        var now = UtcNow;
        var session = new DiagnosticsTestSessionSnapshot(
            Guid.NewGuid().ToString("N"),
            mode,
            permissionPolicy,
            capabilityPolicy,
            Normalize(request?.FixtureProfile) ?? "default",
            Normalize(request?.RunId) ?? "",
            now,
            null,
            [],
            new DiagnosticsTestSessionTelemetry([], [], [], [], 0, 0, 0, 0, 0, now),
            []);
        // Providers are asked about the new session before it is stored, because Describe hands
        // them the snapshot directly rather than reading the active one.
        session = session with { Capabilities = DescribeAll(session) };
        lock (_gate)
        {
            // Any earlier session, ended or still active, is replaced without being ended, and its
            // telemetry goes with it.
            _session = session;
        }

        return new DiagnosticsTestSessionStartResult(true, session);
    }

    public DiagnosticsTestSessionPreflightResult Preflight(DiagnosticsTestSessionPreflightRequest request)
    {
        request ??= new DiagnosticsTestSessionPreflightRequest();
        var session = ActiveSession;
        // A blank session id skips the check; with no active session, any given id is reported as
        // a mismatch.
        if (SessionMismatch(request.SessionId, session) is { } error)
        {
            return new DiagnosticsTestSessionPreflightResult(false, "error", [], [], [], session?.Telemetry, error);
        }

        // Ids come from the request and from each action, trimmed and deduplicated; for example,
        // "x" in one list and " x " in the other yield one decision for "x".
        var capabilityIds = (request.RequiresCapabilities ?? [])
            .Concat((request.Actions ?? []).SelectMany(action => action?.RequiresCapabilities ?? []))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal);
        var decisions = capabilityIds.Select(id => Decide(Describe(id, session), session)).ToArray();
        var blocked = decisions.Where(decision => !decision.Allowed).ToArray();
        // The preflight is counted even when nothing is blocked; with no active session the count
        // goes nowhere and the result carries null telemetry.
        var telemetry = UpdateTelemetry(telemetry => telemetry with { PreflightCount = telemetry.PreflightCount + 1 });
        // An empty capability list yields "allowed" with no decisions.
        return new DiagnosticsTestSessionPreflightResult(
            true,
            blocked.Length == 0 ? "allowed" : "blocked",
            decisions,
            blocked,
            [.. blocked.Select(decision => CreateAdvisory(decision, session, request.TargetRoute, "preflight"))],
            telemetry);
    }

    /// <summary>
    /// Overrides replace earlier ones for the same capability; each configured capability is decided again.
    /// </summary>
    public DiagnosticsTestSessionConfigureCapabilitiesResult ConfigureCapabilities(DiagnosticsTestSessionConfigureCapabilitiesRequest request)
    {
        request ??= new DiagnosticsTestSessionConfigureCapabilitiesRequest();
        // Entries with a blank capability are dropped, and the rest are trimmed before merging.
        var requested = (request.Overrides ?? [])
            .Where(entry => !string.IsNullOrWhiteSpace(entry?.Capability))
            .Select(entry => entry with { Capability = entry.Capability.Trim() })
            .ToArray();
        DiagnosticsTestSessionSnapshot session;
        lock (_gate)
        {
            var active = ActiveSession;
            if ((active is null ? "No test session is active." : SessionMismatch(request.SessionId, active)) is { } error)
            {
                return new DiagnosticsTestSessionConfigureCapabilitiesResult(false, active, Error: error);
            }

            // For example, stored [A→fake] merged with requested [A→fixture, B→fake] gives
            // [A→fixture, B→fake]. Within one request a later duplicate beats an earlier one, and
            // GroupBy keeps each capability at the place where it first appeared.
            var overrides = active!.Overrides
                .Concat(requested)
                .GroupBy(entry => entry.Capability, StringComparer.Ordinal)
                .Select(group => group.Last())
                .ToArray();
            session = _session = active with { Overrides = overrides };
        }

        // Only the capabilities named in this request are decided, outside the lock, against the
        // snapshot just stored.
        var decisions = requested
            .Select(entry => entry.Capability)
            .Distinct(StringComparer.Ordinal)
            .Select(id => Decide(Describe(id, session), session))
            .ToArray();
        return new DiagnosticsTestSessionConfigureCapabilitiesResult(
            true,
            session,
            decisions,
            [.. decisions.Where(decision => !decision.Allowed).Select(decision => CreateAdvisory(decision, session, null, "configure-capabilities"))]);
    }

    public DiagnosticsTestSessionEndResult End(string? sessionId = null)
    {
        lock (_gate)
        {
            var active = ActiveSession;
            if ((active is null ? "No test session is active." : SessionMismatch(sessionId, active)) is { } error)
            {
                // On failure the stored snapshot is returned as it is, which may be an ended
                // session or null.
                return new DiagnosticsTestSessionEndResult(false, _session, error);
            }

            // After this the session is no longer active, so every later call behaves as with no
            // test session until Start runs again.
            _session = active! with { EndedAtUtc = UtcNow };
            return new DiagnosticsTestSessionEndResult(true, _session);
        }
    }

    public IReadOnlyList<SystemCapabilityDiagnostic> DescribeTargetCapabilities(IReadOnlyList<string> capabilityIds)
    {
        var session = ActiveSession;
        // Unlike in Preflight, ids are not trimmed here. Blank ones are dropped and repeats
        // removed, and a reason is filled in only for blocked capabilities.
        return [.. (capabilityIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Select(id =>
        {
            var descriptor = Describe(id, session);
            var decision = Decide(descriptor, session);
            return new SystemCapabilityDiagnostic(
                id,
                decision.Status,
                decision.ProviderKind,
                descriptor.PromptRisk,
                descriptor.WouldPromptIfReal,
                descriptor.AttendedOnly,
                descriptor.FakeAvailable,
                descriptor.Diagnostics,
                decision.Allowed ? null : decision.Reason);
        })];
    }

    /// <summary>
    /// Returns the descriptor only; overrides and policies are applied by Decide, which this does
    /// not call.
    /// </summary>
    public SystemCapabilityDescriptor FindCapability(string capabilityId) => Describe(capabilityId, ActiveSession);

    public async ValueTask<SystemCapabilityDecision> EvaluateAsync(
        string capabilityId,
        string? operation = null,
        bool recordUsage = false,
        CancellationToken cancellationToken = default)
    {
        var session = ActiveSession;
        // Unlike Describe, this awaits the provider. An unknown id gets the unsupported
        // descriptor, whose Unavailable status fails fast unless an override or the fake policy
        // decides first.
        var descriptor = _providers.TryGetValue(capabilityId, out var provider)
            ? await provider.GetStatusAsync(new SystemCapabilityContext(session!, _platform), cancellationToken).ConfigureAwait(false)
            : Unsupported(capabilityId);
        var decision = Decide(descriptor, session);
        if (recordUsage)
        {
            RecordUsage(decision);
        }

        return decision;
    }

    /// <summary>
    /// Fake and fixture calls succeed without touching the provider; only a real call reaches it.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Usage is recorded for every call, blocked ones included, so the fail-fast and
        // blocked-prompt counters grow here.
        var decision = await EvaluateAsync(invocation.CapabilityId, invocation.Operation, recordUsage: true, cancellationToken).ConfigureAwait(false);
        if (!decision.Allowed)
        {
            return new SystemCapabilityInvocationResult(false, decision.Id, decision.ProviderKind, Error: decision.Reason, ErrorCode: decision.ErrorCode, Decision: decision);
        }

        if (decision.ProviderKind is SystemCapabilityProviderKind.Fake or SystemCapabilityProviderKind.Fixture)
        {
            // A fake returns no value; a fixture name comes back wrapped as a JSON string value.
            return new SystemCapabilityInvocationResult(true, decision.Id, decision.ProviderKind, decision.Fixture is null ? null : JsonValue.Create(decision.Fixture), Decision: decision);
        }

        // The invocation count rises only after the provider returns, so a throwing provider is
        // not counted.
        var result = await _providers[decision.Id].InvokeAsync(invocation, new SystemCapabilityContext(ActiveSession!, _platform), cancellationToken).ConfigureAwait(false);
        UpdateTelemetry(telemetry => telemetry with { ProviderInvocationCount = telemetry.ProviderInvocationCount + 1 });
        return result with { Decision = decision };
    }

    /// <summary>
    /// In order: an override decides the provider kind (a real one leaves the rest to decide);
    /// fakeWhenAvailable takes the fake; an attended-only capability is blocked outside
    /// attended-real; a granted status runs for real; denied, restricted and unavailable fail fast;
    /// a status that would prompt runs only in an attended-real session that allows prompts.
    /// Without a session the provider's status alone decides.
    /// </summary>
    private static SystemCapabilityDecision Decide(SystemCapabilityDescriptor descriptor, DiagnosticsTestSessionSnapshot? session)
    {
        // Allow takes the kind and status it is given and leaves the error code null. Block keeps
        // the descriptor's own status and kind and adds an error code and a reason, so
        // CreateAdvisory can use ErrorCode! and Reason! on blocked decisions.
        SystemCapabilityDecision Allow(string decision, SystemCapabilityProviderKind kind, SystemCapabilityStatus status, string reason, string? fixture = null) =>
            new(descriptor.Id, true, decision, status, kind, descriptor.PromptRisk, descriptor.WouldPromptIfReal, descriptor.AttendedOnly, descriptor.FakeAvailable, reason, null, fixture);
        SystemCapabilityDecision Block(string decision, string errorCode, string reason) =>
            new(descriptor.Id, false, decision, descriptor.Status, descriptor.ProviderKind, descriptor.PromptRisk, descriptor.WouldPromptIfReal, descriptor.AttendedOnly, descriptor.FakeAvailable, reason, errorCode);

        // Matching is ordinal. LastOrDefault picks the latest override, though
        // ConfigureCapabilities already keeps only one per capability.
        var capabilityOverride = session?.Overrides.LastOrDefault(entry => entry.Capability == descriptor.Id);
        switch (capabilityOverride?.ProviderKind)
        {
            case SystemCapabilityProviderKind.Fake:
                return Allow(DecisionFake, SystemCapabilityProviderKind.Fake, SystemCapabilityStatus.Fake, "A test session override uses the fake provider.");
            case SystemCapabilityProviderKind.Fixture:
                return Allow(DecisionFixture, SystemCapabilityProviderKind.Fixture, SystemCapabilityStatus.Fixture, $"A test session override uses fixture '{capabilityOverride.Fixture}'.", capabilityOverride.Fixture);
            // A preauthorized override allows a real call even when the provider reports the
            // capability denied.
            case SystemCapabilityProviderKind.Preauthorized:
                return Allow(DecisionReal, SystemCapabilityProviderKind.Preauthorized, SystemCapabilityStatus.Granted, "A test session override marks the capability preauthorized.");
            case SystemCapabilityProviderKind.Unsupported:
                return Block(DecisionFailFast, "system-capability-unsupported", "A test session override marks the capability unsupported.");
        }

        // Any override, even a real one, opts out of the fake policy: a capability that has a fake
        // available and a real override goes on to its status checks.
        if (capabilityOverride is null && session?.CapabilityPolicy == DiagnosticsTestSessionCapabilityPolicies.FakeWhenAvailable && descriptor.FakeAvailable)
        {
            return Allow(DecisionFake, SystemCapabilityProviderKind.Fake, SystemCapabilityStatus.Fake, "The fakeWhenAvailable policy uses the fake provider.");
        }

        // No session counts as attended, so the blocked branch below is reached only with a
        // session whose mode is not attended-real.
        var attended = session is null || session.Mode == DiagnosticsTestSessionModes.AttendedReal;
        if (descriptor.AttendedOnly && !attended)
        {
            return Block(DecisionAttendedOnlyBlocked, "system-capability-attended-only", $"The capability needs an attended user, and the session is {session!.Mode}.");
        }

        switch (descriptor.Status)
        {
            case SystemCapabilityStatus.Granted:
                return Allow(DecisionReal, descriptor.ProviderKind, descriptor.Status, "Permission is granted.");
            case SystemCapabilityStatus.Fake:
                return Allow(DecisionFake, SystemCapabilityProviderKind.Fake, descriptor.Status, "The provider is a fake.");
            case SystemCapabilityStatus.Fixture:
                return Allow(DecisionFixture, SystemCapabilityProviderKind.Fixture, descriptor.Status, "The provider serves a fixture.", descriptor.FixtureProfile);
            case SystemCapabilityStatus.Denied or SystemCapabilityStatus.Restricted or SystemCapabilityStatus.Unavailable:
                // Denied, for example, gives the error code system-capability-denied.
                var status = descriptor.Status.ToString().ToLowerInvariant();
                return Block(DecisionFailFast, $"system-capability-{status}", $"The capability is {status}; the call fails fast instead of prompting.");
        }

        // Every status not matched above falls through to here; with no session it is allowed as a
        // real call.
        if (session is null)
        {
            return Allow(DecisionReal, descriptor.ProviderKind, descriptor.Status, "No test session is active, so the provider may prompt as usual.");
        }

        // Both conditions are needed: an attended-real session under the no-prompt policy is
        // blocked, and so is an unattended session under the allow-prompt-when-attended policy.
        return session.PermissionPolicy == DiagnosticsTestSessionPermissionPolicies.AllowPromptWhenAttended && attended
            ? Allow(DecisionAttendedPrompt, descriptor.ProviderKind, descriptor.Status, "The attended-real session allows the system prompt.")
            : Block(DecisionWouldPromptBlocked, "system-capability-would-prompt", $"The real capability would show a system prompt, which the {session.PermissionPolicy} policy of this {session.Mode} session does not allow.");
    }

    private SystemCapabilityDescriptor Describe(string capabilityId, DiagnosticsTestSessionSnapshot? session)
    {
        if (!_providers.TryGetValue(capabilityId, out var provider))
        {
            return Unsupported(capabilityId);
        }

        // Session is null in the context when no test session is active.
        var status = provider.GetStatusAsync(new SystemCapabilityContext(session!, _platform));
        // Returns at once when the provider's ValueTask has already finished, and otherwise blocks
        // the calling thread until it does.
        return status.IsCompletedSuccessfully ? status.Result : status.AsTask().GetAwaiter().GetResult();
    }

    private IReadOnlyList<SystemCapabilityDescriptor> DescribeAll(DiagnosticsTestSessionSnapshot? session) =>
        [.. SystemCapabilityIds.All.Concat(_providers.Keys).Distinct(StringComparer.Ordinal).Select(id => Describe(id, session))];

    private static SystemCapabilityDescriptor Unsupported(string capabilityId) =>
        new(capabilityId, capabilityId, [], SystemPromptRisk.None, SystemCapabilityStatus.Unavailable, SystemCapabilityProviderKind.Unsupported,
            WouldPromptIfReal: false, AttendedOnly: false, Diagnostics: "No provider is registered for this capability.");

    /// <summary>
    /// A blank id gives no mismatch. Otherwise the trimmed id must equal the active one exactly, so
    /// " abc " matches "abc" but "ABC" does not.
    /// </summary>
    private static string? SessionMismatch(string? sessionId, DiagnosticsTestSessionSnapshot? active) =>
        string.IsNullOrWhiteSpace(sessionId) || sessionId.Trim() == active?.SessionId
            ? null
            : $"Test session '{sessionId}' is not the active session.";

    /// <summary>
    /// An allowed call adds the id to the used list, and to either the fake list (for fake or
    /// fixture) or the real list. A would-prompt block keeps the full decision and raises its
    /// count. Every other block, attended-only ones included, counts as a fail-fast.
    /// </summary>
    private void RecordUsage(SystemCapabilityDecision decision) =>
        UpdateTelemetry(telemetry => decision switch
        {
            { Allowed: true } => telemetry with
            {
                CapabilitiesUsed = With(telemetry.CapabilitiesUsed, decision.Id),
                FakeCapabilitiesUsed = decision.ProviderKind is SystemCapabilityProviderKind.Fake or SystemCapabilityProviderKind.Fixture
                    ? With(telemetry.FakeCapabilitiesUsed, decision.Id)
                    : telemetry.FakeCapabilitiesUsed,
                RealCapabilitiesUsed = decision.ProviderKind is SystemCapabilityProviderKind.Fake or SystemCapabilityProviderKind.Fixture
                    ? telemetry.RealCapabilitiesUsed
                    : With(telemetry.RealCapabilitiesUsed, decision.Id),
                AttendedPromptCount = telemetry.AttendedPromptCount + (decision.Decision == DecisionAttendedPrompt ? 1 : 0),
            },
            { Decision: DecisionWouldPromptBlocked } => telemetry with
            {
                BlockedPrompts = [.. telemetry.BlockedPrompts, decision],
                WouldPromptBlockedCount = telemetry.WouldPromptBlockedCount + 1,
            },
            _ => telemetry with { FailFastCount = telemetry.FailFastCount + 1 },
        });

    /// <summary>
    /// Returns the same list when the id is already present, so each id appears once, in order of
    /// first use.
    /// </summary>
    private static IReadOnlyList<string> With(IReadOnlyList<string> ids, string id) => ids.Contains(id) ? ids : [.. ids, id];

    /// <summary>
    /// Applies the change to the active session's telemetry; without one there is nothing to count.
    /// </summary>
    private DiagnosticsTestSessionTelemetry? UpdateTelemetry(Func<DiagnosticsTestSessionTelemetry, DiagnosticsTestSessionTelemetry> change)
    {
        lock (_gate)
        {
            if (ActiveSession is not { } session)
            {
                return null;
            }

            // Each change also restamps LastUpdatedUtc. The read and the write of _session happen
            // in one lock hold, so concurrent updates do not lose counts.
            _session = session with { Telemetry = change(session.Telemetry) with { LastUpdatedUtc = UtcNow } };
            return _session.Telemetry;
        }
    }

    /// <summary>
    /// The random suffix gives each blocked decision its own advisory id, even for the same
    /// capability. The route fills both Path and Route and is null from ConfigureCapabilities; the
    /// mode tag reads none when there is no session.
    /// </summary>
    private static DiagnosticsAdvisoryEntry CreateAdvisory(
        SystemCapabilityDecision decision,
        DiagnosticsTestSessionSnapshot? session,
        string? route,
        string operationType) =>
        new(
            Id: $"capability-blocked:{decision.Id}:{Guid.NewGuid():N}",
            TimestampUtc: DateTime.UtcNow,
            Code: decision.ErrorCode!,
            Severity: "warning",
            Category: "system-capability",
            Scope: "test-session",
            Path: route!,
            Route: route,
            OperationType: operationType,
            Phase: decision.Decision,
            Title: $"Capability '{decision.Id}' is blocked ({decision.Decision}).",
            Need: decision.Reason!,
            Recommendation: "Configure a fake or fixture override with /api/diag/test-session/configure-capabilities, or run the step in an attended-real session.",
            Tags: new Dictionary<string, string>
            {
                ["capability"] = decision.Id,
                ["mode"] = session?.Mode ?? "none",
            });

    /// <summary>
    /// Blank text becomes null so that the ?? defaults in Start apply; other text is trimmed.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
