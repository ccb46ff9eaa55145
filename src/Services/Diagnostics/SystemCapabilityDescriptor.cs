/*
 * Immutable record describing one capability: where it runs, its prompt risk, status, provider
 * kind and attended flags, with optional metadata, fake availability and fixture profile.
 */
using Microsoft.Maui.Storage;

namespace BrinoRex.Core.Services.Diagnostics;

public sealed record SystemCapabilityDescriptor(
    string Id,
    string DisplayName,
    IReadOnlyList<string> Platforms,
    SystemPromptRisk PromptRisk,
    SystemCapabilityStatus Status,
    SystemCapabilityProviderKind ProviderKind,
    bool WouldPromptIfReal,
    bool AttendedOnly,
    string? Diagnostics,
    IReadOnlyDictionary<string, object?>? Metadata = null,
    bool FakeAvailable = false,
    string? FixtureProfile = null);
