/*
 * Immutable record describing one window: identifiers, title, active flag, kind and optional pixel
 * size.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record DiagnosticsWindowInfo(
    string Id,
    string Title,
    bool IsActive,
    string Kind,
    string? NativeId = null,
    int? Width = null,
    int? Height = null);
