/*
 * Holds one navigation target's identity, location, visibility and capability data as a positional
 * record, where only ObjectId is required and every other member defaults to null or false.
 */
using System.Text.Json;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Record equality compares the two list members by reference, so two items holding separate lists
/// with equal contents are not equal.
/// </summary>
public record InteractionNavigationItem(
    string ObjectId,
    string? Name = null,
    string? Text = null,
    string? Href = null,
    string? Route = null,
    string? Selector = null,
    VirtualInputTargetRect? Rect = null,
    bool Visible = false,
    bool Current = false,
    string? Group = null,
    IReadOnlyList<string>? RequiresCapabilities = null,
    string? PromptRisk = null,
    bool? AttendedOnly = null,
    bool? FakeAvailable = null,
    string? ProviderKind = null,
    IReadOnlyList<SystemCapabilityDiagnostic>? CapabilityDiagnostics = null,
    string? TargetKind = null,
    double? X = null,
    double? Y = null);
