/*
 * Contract for visual diagnostics: a capability query, a window listing, screenshot capture, and
 * recording.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public interface IVisualDiagnosticsService
{
    Task<VisualDiagnosticsCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default);
    Task<VisualScreenshotResult> CaptureScreenshotAsync(VisualScreenshotRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recording uses two separate calls: start returns a start result, and the recording result
    /// comes back from the later stop call.
    /// </summary>
    Task<VisualRecordingStartResult> StartRecordingAsync(VisualRecordingStartRequest request, CancellationToken cancellationToken = default);
    Task<VisualRecordingResult> StopRecordingAsync(VisualRecordingStopRequest request, CancellationToken cancellationToken = default);
}
