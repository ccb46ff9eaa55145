using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Normalized result envelope for a single capability invocation, carrying
/// the returned value or a normalized error message and error code.
/// </summary>
public sealed record SystemCapabilityInvocationResult(
    bool Succeeded,
    string CapabilityId,
    SystemCapabilityProviderKind ProviderKind,
    JsonNode? Value = null,
    string? Error = null,
    string? ErrorCode = null,
    SystemCapabilityDecision? Decision = null);
