/*
 * Immutable records that describe input targets: a rectangle, a descriptor carrying an object id,
 * a kind and many optional attributes that default to null or false, and a result that wraps a
 * success flag, the target list and an optional error.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record VirtualInputTargetRect(double X, double Y, double Width, double Height);

public record VirtualInputTargetDescriptor(
    string ObjectId,
    string Kind,
    string? Selector = null,
    string? Role = null,
    string? Name = null,
    string? Text = null,
    VirtualInputTargetRect? Rect = null,
    bool Disabled = false,
    IReadOnlyList<string>? Actions = null,
    string? Scope = null,
    InteractionTargetState? State = null,
    string? Risk = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    IReadOnlyList<string>? QualityWarnings = null,
    double? QualityScore = null,
    IReadOnlyList<string>? RequiresCapabilities = null,
    string? PromptRisk = null,
    bool? AttendedOnly = null,
    bool? FakeAvailable = null,
    string? ProviderKind = null,
    IReadOnlyList<SystemCapabilityDiagnostic>? CapabilityDiagnostics = null,
    string? TargetKind = null,
    double? X = null,
    double? Y = null);

public record VirtualInputTargetsResult(
    bool Succeeded,
    IReadOnlyList<VirtualInputTargetDescriptor> Targets,
    string? Error = null)
{
    /// <summary>
    /// Builds a failed result whose target list is empty rather than null, so callers can enumerate
    /// Targets without a null check.
    /// </summary>
    public static VirtualInputTargetsResult Failed(string error) =>
        new(false, Array.Empty<VirtualInputTargetDescriptor>(), error);
}
