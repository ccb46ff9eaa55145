using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Bounded virtual input action metadata.
/// </summary>
/// <param name="Id">
/// Model-managed action identifier.
/// </param>
/// <param name="Name">
/// Human-readable action name.
/// </param>
/// <param name="Description">
/// Optional human-readable description.
/// </param>
public record VirtualInputActionInfo(
    string Id,
    string Name,
    string? Description = null);

/// <summary>
/// Describes supported virtual input capabilities.
/// </summary>
/// <param name="IsSupported">
/// Whether virtual input is available.
/// </param>
/// <param name="Actions">
/// Supported bounded actions.
/// </param>
/// <param name="TargetKinds">
/// Supported inspected target kinds.
/// </param>
/// <param name="SupportsTrustedNativeInput">
/// Whether trusted OS-native input is supported.
/// </param>
/// <param name="Reason">
/// Optional reason when unsupported.
/// </param>
/// <param name="SupportsTargetInspection">
/// Whether target inspection is supported.
/// </param>
public record VirtualInputCapabilities(
    bool IsSupported,
    IReadOnlyList<VirtualInputActionInfo> Actions,
    IReadOnlyList<string> TargetKinds,
    bool SupportsTrustedNativeInput,
    string? Reason = null,
    bool SupportsTargetInspection = false);

/// <summary>
/// Result of a visual recording.
/// </summary>
/// <param name="Succeeded">
/// Whether the recording succeeded.
/// </param>
/// <param name="RecordingId">
/// Recording identifier.
/// </param>
/// <param name="Mode">
/// Recording mode.
/// </param>
/// <param name="WindowId">
/// Target window identifier.
/// </param>
/// <param name="FrameRate">
/// Target frame rate.
/// </param>
/// <param name="StartedAt">
/// Local time when recording started.
/// </param>
/// <param name="StoppedAt">
/// Local time when recording stopped.
/// </param>
/// <param name="OutputDirectory">
/// Directory containing persisted frames.
/// </param>
/// <param name="Frames">
/// Persisted frames.
/// </param>
/// <param name="Error">
/// Optional error message.
/// </param>
/// <param name="PlaybackFilePath">
/// Path to the playback file.
/// </param>
/// <param name="PlaybackContentType">
/// MIME content type of the playback file.
/// </param>
/// <param name="PlaybackSizeBytes">
/// Size of the playback file in bytes.
/// </param>
/// <param name="PlaybackFormat">
/// Format of the playback file.
/// </param>
public record VisualRecordingResult(
    bool Succeeded,
    string RecordingId,
    string? Mode,
    string? WindowId,
    int FrameRate,
    DateTime? StartedAt,
    DateTime? StoppedAt,
    string? OutputDirectory,
    IReadOnlyList<VisualRecordingFrameInfo> Frames,
    string? Error = null,
    string? PlaybackFilePath = null,
    string? PlaybackContentType = null,
    long? PlaybackSizeBytes = null,
    string? PlaybackFormat = null)
{
    /// <summary>
    /// Creates a failed result.
    /// </summary>
    /// <param name="recordingId">
    /// The recording identifier.
    /// </param>
    /// <param name="error">
    /// Failure message.
    /// </param>
    /// <returns>
    /// A failed recording result.
    /// </returns>
    public static VisualRecordingResult Failed(string recordingId, string error)
    {
        // Every failure shares this shape: Succeeded is false, FrameRate is 0, and Mode, WindowId,
        // both timestamps and OutputDirectory are null, even if capture had begun before the
        // error. Frames is an empty array rather than null, so callers can enumerate it without a
        // null check. The error text fills the tenth argument, and the four playback fields keep
        // their null defaults, so a failed result never carries a playback file path, type, size
        // or format.
        return new VisualRecordingResult(
            false,
            recordingId,
            null,
            null,
            0,
            null,
            null,
            null,
            Array.Empty<VisualRecordingFrameInfo>(),
            error);
    }
}
