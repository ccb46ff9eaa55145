/*
 * Reports a capability whose readiness cannot be checked without a prompt. The status descriptor
 * combines constructor values with fixed flags. Invocation never performs the capability; it
 * returns a failure whose error code depends on the configured status.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace BrinoRex.Core.Services.Diagnostics;

public class StaticPreauthorizationSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// These values are assigned only in the constructor and are read by both the status and
    /// invocation results.
    /// </summary>
    private string capabilityId;
    private string displayName;
    private SystemPromptRisk promptRisk;
    private string diagnostics;
    private SystemCapabilityStatus status;

    /// <summary>
    /// Status defaults to Unknown, which makes InvokeAsync report preauthorization-required rather
    /// than denied.
    /// </summary>
    public StaticPreauthorizationSystemCapabilityProvider(
        string capabilityId,
        string displayName,
        SystemPromptRisk promptRisk,
        string diagnostics,
        SystemCapabilityStatus status = SystemCapabilityStatus.Unknown)
    {
        this.capabilityId = capabilityId;
        this.displayName = displayName;
        this.promptRisk = promptRisk;
        this.diagnostics = diagnostics;
        this.status = status;
    }

    public string CapabilityId => capabilityId;
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Preauthorized;

    /// <summary>
    /// Every call returns a new descriptor listing the same seven platforms, with
    /// WouldPromptIfReal, AttendedOnly and FakeAvailable set to true, and metadata whose probe
    /// entry is unsupported-no-prompt-check.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new SystemCapabilityDescriptor(
            capabilityId,
            displayName,
            ["web", "maccatalyst", "ios", "android", "windows", "macos", "linux"],
            promptRisk,
            status,
            SystemCapabilityProviderKind.Preauthorized,
            WouldPromptIfReal: true,
            AttendedOnly: true,
            Diagnostics: diagnostics,
            Metadata: new Dictionary<string, object?> { ["probe"] = "unsupported-no-prompt-check" },
            FakeAvailable: true));

    /// <summary>
    /// Succeeded is always false. The error code is "denied" only when the status is Denied, and
    /// otherwise it is preauthorization-required.
    /// </summary>
    public ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new SystemCapabilityInvocationResult(
            Succeeded: false,
            capabilityId,
            SystemCapabilityProviderKind.Preauthorized,
            Value: null,
            diagnostics,
            ErrorCode: status == SystemCapabilityStatus.Denied ? "system-capability-denied" : "system-capability-preauthorization-required"));
}
