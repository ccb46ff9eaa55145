namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One of the VisualCaptureModes and whether this platform supports it.
/// </summary>
public record VisualCaptureModeInfo(string Mode, bool IsSupported, string? Reason = null);
