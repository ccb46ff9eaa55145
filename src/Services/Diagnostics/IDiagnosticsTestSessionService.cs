/*
 * Declares the test session contract. It reports capabilities, returns the current session, and
 * starts, preflights, configures and ends sessions. It can also describe a list of capabilities by
 * id or find one capability by id.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Because it inherits ISystemCapabilityGate, an implementation must also supply EvaluateAsync,
/// InvokeAsync and HasActiveTestSession.
/// </summary>
public interface IDiagnosticsTestSessionService : ISystemCapabilityGate
{
    SystemCapabilitiesResponse GetCapabilities();

    DiagnosticsTestSessionSnapshot GetCurrentSession();

    DiagnosticsTestSessionStartResult Start(DiagnosticsTestSessionStartRequest request);

    DiagnosticsTestSessionPreflightResult Preflight(
        DiagnosticsTestSessionPreflightRequest request);

    DiagnosticsTestSessionConfigureCapabilitiesResult ConfigureCapabilities(
        DiagnosticsTestSessionConfigureCapabilitiesRequest request);

    /// <summary>
    /// sessionId defaults to null, so End can be called without naming a session.
    /// </summary>
    DiagnosticsTestSessionEndResult End(string sessionId = null);

    IReadOnlyList<SystemCapabilityDiagnostic> DescribeTargetCapabilities(
        IReadOnlyList<string> capabilityIds);

    SystemCapabilityDescriptor FindCapability(string capabilityId);
}
