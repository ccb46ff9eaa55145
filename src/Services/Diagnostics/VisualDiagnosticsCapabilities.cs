/*
 * Immutable record reporting whether visual capture is supported, the available capture modes,
 * recording support and a frame-rate range, with optional formats, recommended rate and notes.
 */
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

public record VisualDiagnosticsCapabilities(
    bool IsSupported,
    IReadOnlyList<VisualCaptureModeInfo> Modes,
    bool SupportsRecording,
    int MinFrameRate,
    int MaxFrameRate,
    IReadOnlyList<string>? SupportedRecordingFormats = null,
    int? RecommendedFrameRate = null,
    string? PerformanceNote = null,
    string? Reason = null);
