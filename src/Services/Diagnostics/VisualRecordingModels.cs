namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>Request to start a visual recording.</summary>
/// <param name="WindowId">Window identifier; use <c>active</c> or empty for the active window.</param>
public record VisualRecordingStartRequest(
    string? WindowId = null,
    string? Mode = null,
    int? FrameRate = null,
    string? OutputDirectory = null,
    string? PlaybackFormat = null)
{
    /// <summary>Resolved capture mode.</summary>
    public string ModeOrDefault() => string.IsNullOrWhiteSpace(Mode) ? "webView" : Mode.Trim();

    /// <summary>Resolved window identifier.</summary>
    public string WindowIdOrDefault() => string.IsNullOrWhiteSpace(WindowId) ? "active" : WindowId.Trim();

    /// <summary>Frame rate per second for the recording.</summary>
    public int FrameRateOrDefault() => FrameRate ?? 10;

    /// <summary>
    /// Unlike the mode and window defaults, a blank or whitespace-only format resolves to null
    /// rather than a fallback value. Callers must treat null as "no format chosen". Other values
    /// are trimmed, so " gif " becomes "gif".
    /// </summary>
    public string? PlaybackFormatOrDefault() => string.IsNullOrWhiteSpace(PlaybackFormat) ? null : PlaybackFormat.Trim();
}

/// <summary>Result of starting a visual recording.</summary>
/// <param name="Succeeded">Success flag.</param>
/// <param name="RecordingId">Recording identifier.</param>
/// <param name="FrameRate">Applied frame rate for the active recording.</param>
/// <param name="OutputDirectory">Recording output directory, when known.</param>
/// <param name="PlaybackFormat">Playback format, when known.</param>
/// <param name="Error">Error text.</param>
public record VisualRecordingStartResult(
    bool Succeeded,
    string? RecordingId,
    int FrameRate,
    string? OutputDirectory = null,
    string? PlaybackFormat = null,
    string? Error = null)
{
    /// <summary>
    /// A failure still reports the frame rate the caller asked for. The recording id, output
    /// directory and playback format are always null, so only the error text tells failures apart.
    /// </summary>
    public static VisualRecordingStartResult Failed(int frameRate, string error) =>
        new(false, null, frameRate, null, null, error);
}

/// <summary>Request to stop an active visual recording.</summary>
public record VisualRecordingStopRequest(string? RecordingId);

/// <summary>Metadata for one captured frame.</summary>
public record VisualRecordingFrameInfo(
    int Index,
    DateTime Timestamp,
    string FilePath,
    long SizeBytes);
