/*
 * Immutable record holding one capability's status, provider kind, prompt risk and three flags.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Diagnostics and Recommendation are optional and default to null.
/// </summary>
public sealed record SystemCapabilityDiagnostic(
    string Id,
    SystemCapabilityStatus Status,
    SystemCapabilityProviderKind ProviderKind,
    SystemPromptRisk PromptRisk,
    bool WouldPromptIfReal,
    bool AttendedOnly,
    bool FakeAvailable,
    string? Diagnostics = null,
    string? Recommendation = null);
