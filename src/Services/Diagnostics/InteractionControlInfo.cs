/*
 * Holds the description of one interactive control as an immutable positional record, where only
 * ObjectId and Kind must be given and every other property defaults to null, or to false for
 * Visible and Disabled.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Record equality compares the list and dictionary properties by reference, so two instances with
/// the same contents in separate collections are not equal.
/// </summary>
public record InteractionControlInfo(
    string ObjectId,
    string Kind,
    string? Role = null,
    string? Name = null,
    string? Text = null,
    string? Selector = null,
    VirtualInputTargetRect? Rect = null,
    bool Visible = false,
    bool Disabled = false,
    IReadOnlyList<string>? Actions = null,
    string? Intent = null,
    string? ContainerId = null,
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
