using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Diagnostics-only telemetry signal. It records what diagnostics recipes did &#8212;
/// capabilities used with fake vs real providers, which prompts were blocked,
/// and how many capability calls failed fast, prompted, ran a preflight or
/// invoked a provider.
/// </summary>
public sealed record DiagnosticsTestSessionTelemetry(
    IReadOnlyList<string> CapabilitiesUsed,
    IReadOnlyList<string> FakeCapabilitiesUsed,
    IReadOnlyList<string> RealCapabilitiesUsed,
    IReadOnlyList<SystemCapabilityDecision> BlockedPrompts,
    int WouldPromptBlockedCount,
    int FailFastCount,
    int AttendedPromptCount,
    int PreflightCount,
    int ProviderInvocationCount,
    DateTime LastUpdatedUtc);
