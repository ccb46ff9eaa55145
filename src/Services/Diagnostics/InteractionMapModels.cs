/*
 * Immutable records describe the options for building an interaction map of a page and the map
 * that comes back, and every request option has a default so callers set only what they need.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The nullable limits stay null when omitted, and this record applies no bounds or defaults to
/// them.
/// </summary>
public record InteractionMapRequest(
    string? RootSelector = null,
    bool IncludeHidden = false,
    int? MaxControls = null,
    bool IncludeStaticPages = true,
    string? TargetRoute = null,
    string? Query = null,
    int? MaxNavigation = null,
    int? MaxStaticPages = null,
    int? MaxDialogs = null,
    string? Projection = null,
    int? MaxScanElements = null,
    int? MaxPayloadBytes = null);

public record InteractionMapResult(
    bool Succeeded,
    InteractionPageInfo? Page = null,
    IReadOnlyList<InteractionNavigationItem>? Navigation = null,
    IReadOnlyList<InteractionDialogInfo>? Dialogs = null,
    IReadOnlyList<InteractionFormInfo>? Forms = null,
    IReadOnlyList<InteractionControlInfo>? Controls = null,
    IReadOnlyList<InteractionStaticPageInfo>? StaticPages = null,
    string? Error = null)
{
    /// <summary>
    /// Only Succeeded and Error are set, so Page and every list stay null and readers must check
    /// Succeeded first.
    /// </summary>
    public static InteractionMapResult Failed(string error) => new(false, Error: error);
}

public record InteractionPageInfo(
    string? Route = null,
    string? Title = null,
    string? PrimaryHeading = null,
    bool HasModal = false,
    string? ActiveElementName = null,
    string? ActiveElementRole = null);
