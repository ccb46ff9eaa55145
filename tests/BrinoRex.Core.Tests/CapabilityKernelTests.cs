/*
 * Checks how DiagnosticsTestSessionService decides, per capability, whether a call runs for real,
 * runs on a fake or a fixture, or is blocked. The decision depends on the current session's mode
 * and policies, the provider's reported status and any overrides. Every test builds a fresh kernel
 * over four TestProvider instances with fixed statuses on platform "linux", and there is no
 * provider for notifications. Tests drive Start, ConfigureCapabilities, Preflight, EvaluateAsync
 * and InvokeAsync, then read back decision strings, provider call counts, the context handed to
 * providers and session telemetry. A successful Start makes the new session current, so tests
 * switch modes by starting again without ending first.
 */
using System.Text.Json.Nodes;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Core.Tests;

public class CapabilityKernelTests
{
    /// <summary>
    /// Reports one fixed status and counts its calls. WouldPromptIfReal is set for Prompt or
    /// Unknown. InvokeAsync answers "real " plus the operation name, so a value such as "real
    /// record" proves that a call reached the provider and was not faked.
    /// </summary>
    private sealed class TestProvider(string id, SystemCapabilityStatus status, bool fakeAvailable = false, bool attendedOnly = false) : ISystemCapabilityProvider
    {
        public int Invocations { get; private set; }
        public SystemCapabilityContext? LastContext { get; private set; }
        public string CapabilityId => id;
        public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Real;

        public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new SystemCapabilityDescriptor(id, id, ["linux"], SystemPromptRisk.PlatformPermission, status, SystemCapabilityProviderKind.Real,
                WouldPromptIfReal: status is SystemCapabilityStatus.Prompt or SystemCapabilityStatus.Unknown, attendedOnly, "test provider", FakeAvailable: fakeAvailable));

        public ValueTask<SystemCapabilityInvocationResult> InvokeAsync(SystemCapabilityInvocation invocation, SystemCapabilityContext context, CancellationToken cancellationToken = default)
        {
            // Invocations and LastContext let tests tell which calls the kernel forwarded, and
            // with which session and platform.
            Invocations++;
            LastContext = context;
            return ValueTask.FromResult(new SystemCapabilityInvocationResult(true, id, SystemCapabilityProviderKind.Real, JsonValue.Create("real " + invocation.Operation)));
        }
    }

    /// <summary>
    /// xUnit makes a new class instance for each test, so these providers and their Invocations
    /// counters start fresh in every test. The four statuses cover the decision branches:
    /// microphone is granted with a fake available, camera prompts, the photo library is denied,
    /// and clipboard is granted but attended-only.
    /// </summary>
    private readonly TestProvider _microphone = new(SystemCapabilityIds.MicrophoneCapture, SystemCapabilityStatus.Granted, fakeAvailable: true);
    private readonly TestProvider _camera = new(SystemCapabilityIds.CameraCapture, SystemCapabilityStatus.Prompt);
    private readonly TestProvider _photos = new(SystemCapabilityIds.PhotoLibraryPick, SystemCapabilityStatus.Denied);
    private readonly TestProvider _clipboard = new(SystemCapabilityIds.ClipboardRead, SystemCapabilityStatus.Granted, attendedOnly: true);

    /// <summary>
    /// No provider is given for notifications, so the kernel has to report it as unsupported and
    /// fail fast on it.
    /// </summary>
    private DiagnosticsTestSessionService CreateKernel() => new([_microphone, _camera, _photos, _clipboard], "linux");

    /// <summary>
    /// Shorthand for the decision string of one EvaluateAsync call.
    /// </summary>
    private static async Task<string> DecisionOf(DiagnosticsTestSessionService kernel, string id) => (await kernel.EvaluateAsync(id)).Decision;

    [Fact]
    public async Task A_session_lives_through_start_configure_preflight_invoke_and_end()
    {
        var kernel = CreateKernel();

        // Only RunId is given, so the asserted mode UnattendedSafe and the policies "noPrompt" and
        // "fakeWhenAvailable" are what a bare request gets.
        var started = kernel.Start(new DiagnosticsTestSessionStartRequest(RunId: "run-7"));
        var session = started.Session!;
        Assert.True(started.Succeeded && kernel.HasActiveTestSession);
        Assert.Equal((DiagnosticsTestSessionModes.UnattendedSafe, "noPrompt", "fakeWhenAvailable", "run-7"), (session.Mode, session.PermissionPolicy, session.CapabilityPolicy, session.RunId));
        // Assert.Equal on sequences compares order too, so the session must list capabilities in
        // the order of SystemCapabilityIds.All.
        Assert.Equal(SystemCapabilityIds.All, session.Capabilities.Select(descriptor => descriptor.Id));
        Assert.Equal(SystemCapabilityProviderKind.Unsupported, session.Capabilities.Single(descriptor => descriptor.Id == SystemCapabilityIds.Notifications).ProviderKind);

        // A Fixture override with a value turns the camera decision into "fixture". The same value
        // comes back from the InvokeAsync below in place of a provider call.
        var configured = kernel.ConfigureCapabilities(new(session.SessionId, [new(SystemCapabilityIds.CameraCapture, SystemCapabilityProviderKind.Fixture, "camera-frame.png")]));
        Assert.Equal("fixture", configured.Decisions!.Single().Decision);

        // Top-level requirements come before per-action ones in the decisions: microphone, then
        // camera, then photos. Microphone resolves to fake and camera to fixture, but the denied
        // photo library alone blocks the whole preflight. It also yields one advisory tagged with
        // the target route.
        var preflight = kernel.Preflight(new(TargetRoute: "/scan", Actions: [new(RequiresCapabilities: [SystemCapabilityIds.CameraCapture, SystemCapabilityIds.PhotoLibraryPick])], RequiresCapabilities: [SystemCapabilityIds.MicrophoneCapture]));
        Assert.Equal("blocked", preflight.Decision);
        Assert.Equal([SystemCapabilityIds.MicrophoneCapture, SystemCapabilityIds.CameraCapture, SystemCapabilityIds.PhotoLibraryPick], preflight.CapabilityDecisions.Select(decision => decision.Id));
        var advisory = preflight.Advisories.Single();
        Assert.Equal((SystemCapabilityIds.PhotoLibraryPick, "system-capability-denied", "/scan"), (preflight.BlockedCapabilities.Single().Id, advisory.Code, advisory.Route));

        var fixture = await kernel.InvokeAsync(new(SystemCapabilityIds.CameraCapture));
        Assert.Equal((true, SystemCapabilityProviderKind.Fixture, "camera-frame.png"), (fixture.Succeeded, fixture.ProviderKind, (string?)fixture.Value));

        // After End the session is no longer active, but GetCurrentSession still returns the ended
        // one with EndedAtUtc set. A second End with no id fails because nothing is active.
        var ended = kernel.End(session.SessionId);
        Assert.True(ended.Succeeded);
        Assert.NotNull(ended.Session!.EndedAtUtc);
        Assert.False(kernel.HasActiveTestSession);
        Assert.Equal(ended.Session, kernel.GetCurrentSession());
        Assert.False(kernel.End().Succeeded);
    }

    [Fact]
    public void Modes_take_their_own_policies_and_unknown_modes_or_policies_are_refused()
    {
        var kernel = CreateKernel();

        // UnattendedPreauthorized gets preauthorizedOnly and realWhenGrantedOtherwiseFailFast. The
        // AttendedReal start keeps the capability policy it was given while its permission policy
        // comes from the mode.
        var preauthorized = kernel.Start(new(DiagnosticsTestSessionModes.UnattendedPreauthorized)).Session!;
        var attended = kernel.Start(new(DiagnosticsTestSessionModes.AttendedReal, CapabilityPolicy: "fakeWhenAvailable")).Session!;

        Assert.Equal(("preauthorizedOnly", "realWhenGrantedOtherwiseFailFast"), (preauthorized.PermissionPolicy, preauthorized.CapabilityPolicy));
        Assert.Equal(("allowPromptWhenAttended", "fakeWhenAvailable"), (attended.PermissionPolicy, attended.CapabilityPolicy));
        Assert.NotEqual(preauthorized.SessionId, kernel.GetCurrentSession().SessionId);
        // Each refused Start leaves the attended session current, as the assert after them checks.
        // The refused cases are an unsupported mode, an unknown mode and unknown policy names.
        Assert.False(kernel.Start(new(DiagnosticsTestSessionModes.UnsupportedUnattended)).Succeeded);
        Assert.False(kernel.Start(new("wild")).Succeeded);
        Assert.False(kernel.Start(new(PermissionPolicy: "always")).Succeeded);
        Assert.False(kernel.Start(new(CapabilityPolicy: "never")).Succeeded);
        Assert.Equal(attended.SessionId, kernel.GetCurrentSession().SessionId);
        // Ending with an id that is not the current session's fails.
        Assert.False(kernel.End("someone-else").Succeeded);
    }

    [Fact]
    public async Task Each_decision_branch_follows_mode_policy_status_and_override()
    {
        var kernel = CreateKernel();
        // Decision table under the default UnattendedSafe session, traced from the provider
        // statuses. Granted with a fake available gives fake, Prompt gives wouldPromptBlocked,
        // Denied gives failFast and attended-only gives attendedOnlyBlocked. The provider-less
        // notifications gives failFast with error code system-capability-unavailable.
        kernel.Start(new());
        Assert.Equal("fake", await DecisionOf(kernel, SystemCapabilityIds.MicrophoneCapture));
        Assert.Equal("wouldPromptBlocked", await DecisionOf(kernel, SystemCapabilityIds.CameraCapture));
        Assert.Equal("failFast", await DecisionOf(kernel, SystemCapabilityIds.PhotoLibraryPick));
        Assert.Equal("attendedOnlyBlocked", await DecisionOf(kernel, SystemCapabilityIds.ClipboardRead));
        Assert.Equal(("failFast", "system-capability-unavailable"), ((await kernel.EvaluateAsync(SystemCapabilityIds.Notifications)).Decision, (await kernel.EvaluateAsync(SystemCapabilityIds.Notifications)).ErrorCode));

        // Preauthorized mode lets the granted microphone run for real, but a capability that would
        // prompt is still blocked.
        kernel.Start(new(DiagnosticsTestSessionModes.UnattendedPreauthorized));
        Assert.Equal("real", await DecisionOf(kernel, SystemCapabilityIds.MicrophoneCapture));
        Assert.Equal("wouldPromptBlocked", await DecisionOf(kernel, SystemCapabilityIds.CameraCapture));

        // AttendedReal turns the prompting camera into attendedPrompt and lets the attended-only
        // clipboard run for real. Giving "noPrompt" as the second argument blocks the prompt
        // again.
        var attended = kernel.Start(new(DiagnosticsTestSessionModes.AttendedReal)).Session!;
        Assert.Equal("attendedPrompt", await DecisionOf(kernel, SystemCapabilityIds.CameraCapture));
        Assert.Equal("real", await DecisionOf(kernel, SystemCapabilityIds.ClipboardRead));
        kernel.Start(new(DiagnosticsTestSessionModes.AttendedReal, "noPrompt"));
        Assert.Equal("wouldPromptBlocked", await DecisionOf(kernel, SystemCapabilityIds.CameraCapture));

        kernel.Start(new());
        // Overrides without a session id apply to the current session and win over status. Real
        // makes the microphone real despite its fake, and Fake makes the denied photo library
        // fake.
        kernel.ConfigureCapabilities(new(Overrides: [new(SystemCapabilityIds.MicrophoneCapture, SystemCapabilityProviderKind.Real), new(SystemCapabilityIds.PhotoLibraryPick, SystemCapabilityProviderKind.Fake)]));
        Assert.Equal("real", await DecisionOf(kernel, SystemCapabilityIds.MicrophoneCapture));
        Assert.Equal("fake", await DecisionOf(kernel, SystemCapabilityIds.PhotoLibraryPick));
        // The attended session was replaced by later Starts, so configuring it by id fails.
        Assert.False(kernel.ConfigureCapabilities(new(attended.SessionId)).Succeeded);
    }

    [Fact]
    public async Task Invoke_reaches_the_provider_only_for_real_calls()
    {
        var kernel = CreateKernel();
        var session = kernel.Start(new()).Session!;

        // The fake and blocked calls must not reach a provider. Only the call after switching to
        // preauthorized mode does, which gives the asserted one microphone call and no camera
        // call.
        var fake = await kernel.InvokeAsync(new(SystemCapabilityIds.MicrophoneCapture, "record"));
        var blocked = await kernel.InvokeAsync(new(SystemCapabilityIds.CameraCapture));
        kernel.Start(new(DiagnosticsTestSessionModes.UnattendedPreauthorized));
        var real = await kernel.InvokeAsync(new(SystemCapabilityIds.MicrophoneCapture, "record"));

        // A fake call succeeds with Fake kind and no value. A blocked one fails with error code
        // system-capability-would-prompt and keeps its decision attached.
        Assert.Equal((true, SystemCapabilityProviderKind.Fake, (JsonNode?)null), (fake.Succeeded, fake.ProviderKind, fake.Value));
        Assert.Equal((false, "system-capability-would-prompt", "wouldPromptBlocked"), (blocked.Succeeded, blocked.ErrorCode, blocked.Decision!.Decision));
        Assert.Equal((true, "real record", "real"), (real.Succeeded, (string?)real.Value, real.Decision!.Decision));
        Assert.Equal(1, _microphone.Invocations);
        Assert.Equal(0, _camera.Invocations);
        // The provider's context carries the session that was current at call time and the
        // kernel's platform, not the first session started in this test.
        Assert.Equal((kernel.GetCurrentSession().SessionId, "linux"), (_microphone.LastContext!.Session.SessionId, _microphone.LastContext.Platform));
        Assert.NotEqual(session.SessionId, _microphone.LastContext.Session.SessionId);
    }

    [Fact]
    public async Task Without_a_session_the_gate_follows_the_provider_status_alone()
    {
        var kernel = CreateKernel();

        // With no session, EvaluateAsync allows whatever the provider status allows. The prompting
        // camera and the attended-only clipboard pass, the denied photo library does not, and
        // InvokeAsync reaches the microphone provider.
        Assert.False(kernel.HasActiveTestSession);
        Assert.True((await kernel.EvaluateAsync(SystemCapabilityIds.CameraCapture)).Allowed);
        Assert.True((await kernel.EvaluateAsync(SystemCapabilityIds.ClipboardRead)).Allowed);
        Assert.False((await kernel.EvaluateAsync(SystemCapabilityIds.PhotoLibraryPick)).Allowed);
        Assert.True((await kernel.InvokeAsync(new(SystemCapabilityIds.MicrophoneCapture))).Succeeded);
        Assert.Equal(1, _microphone.Invocations);
        // Session-bound calls have nothing to act on. Capabilities report an empty SessionId and
        // no telemetry, and both Preflight with an id and ConfigureCapabilities fail.
        Assert.Equal(("", null), (kernel.GetCapabilities().SessionId, kernel.GetCapabilities().Telemetry));
        Assert.False(kernel.Preflight(new(SessionId: "gone")).Succeeded);
        Assert.False(kernel.ConfigureCapabilities(new()).Succeeded);
        Assert.Equal(SystemCapabilityProviderKind.Real, kernel.DescribeTargetCapabilities([SystemCapabilityIds.CameraCapture]).Single().ProviderKind);
    }

    [Fact]
    public async Task Telemetry_counts_usage_blocks_prompts_preflights_and_provider_calls()
    {
        var kernel = CreateKernel();
        // Setup for the counts below: attended mode, with the clipboard overridden to fake.
        kernel.Start(new(DiagnosticsTestSessionModes.AttendedReal));
        kernel.ConfigureCapabilities(new(Overrides: [new(SystemCapabilityIds.ClipboardRead, SystemCapabilityProviderKind.Fake)]));

        // Five invocations. Microphone twice and camera once reach providers, giving
        // ProviderInvocationCount 3, with the camera counted as attendedPrompt. The clipboard goes
        // to its fake and the denied photo library fails fast.
        await kernel.InvokeAsync(new(SystemCapabilityIds.MicrophoneCapture));
        await kernel.InvokeAsync(new(SystemCapabilityIds.MicrophoneCapture));
        await kernel.InvokeAsync(new(SystemCapabilityIds.CameraCapture));
        await kernel.InvokeAsync(new(SystemCapabilityIds.ClipboardRead));
        await kernel.InvokeAsync(new(SystemCapabilityIds.PhotoLibraryPick));
        await kernel.EvaluateAsync(SystemCapabilityIds.PhotoLibraryPick);
        kernel.Preflight(new(RequiresCapabilities: [SystemCapabilityIds.PhotoLibraryPick]));

        var telemetry = kernel.GetCapabilities().Telemetry!;
        // CapabilitiesUsed lists each successful capability once, in first-use order, and leaves
        // out the failed photo library; fake and real uses get lists of their own. The photo
        // library is checked three times (invoke, EvaluateAsync without recordUsage, Preflight),
        // yet FailFastCount is only 1, and the preflight adds to PreflightCount.
        Assert.Equal([SystemCapabilityIds.MicrophoneCapture, SystemCapabilityIds.CameraCapture, SystemCapabilityIds.ClipboardRead], telemetry.CapabilitiesUsed);
        Assert.Equal([SystemCapabilityIds.ClipboardRead], telemetry.FakeCapabilitiesUsed);
        Assert.Equal([SystemCapabilityIds.MicrophoneCapture, SystemCapabilityIds.CameraCapture], telemetry.RealCapabilitiesUsed);
        Assert.Equal((0, 1, 1, 1, 3), (telemetry.WouldPromptBlockedCount, telemetry.FailFastCount, telemetry.AttendedPromptCount, telemetry.PreflightCount, telemetry.ProviderInvocationCount));

        // A new session starts its telemetry from zero. With recordUsage the blocked camera
        // evaluation is recorded as a blocked prompt and counted, but a blocked capability is not
        // added to CapabilitiesUsed.
        kernel.Start(new(DiagnosticsTestSessionModes.AttendedReal, "noPrompt"));
        await kernel.EvaluateAsync(SystemCapabilityIds.CameraCapture, recordUsage: true);
        telemetry = kernel.GetCapabilities().Telemetry!;
        Assert.Equal([SystemCapabilityIds.CameraCapture], telemetry.BlockedPrompts.Select(decision => decision.Id));
        Assert.Equal((1, 0, 0), (telemetry.WouldPromptBlockedCount, telemetry.PreflightCount, telemetry.ProviderInvocationCount));
        Assert.Empty(telemetry.CapabilitiesUsed);
    }
}
