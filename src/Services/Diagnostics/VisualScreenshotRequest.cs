/*
 * Immutable screenshot request whose helpers replace a blank window id or mode with a default.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record VisualScreenshotRequest(
    string? WindowId = null,
    string? Mode = null,
    bool IncludeBase64 = false,
    string? OutputDirectory = null,
    string? FileName = null)
{
    /// <summary>
    /// A null, empty or whitespace-only Mode yields "webView"; any other value comes back trimmed,
    /// so " x " becomes "x".
    /// </summary>
    public string ModeOrDefault()
        => string.IsNullOrWhiteSpace(Mode)
            ? "webView"
            : Mode.Trim();

    /// <summary>
    /// Same rule as the mode: a blank WindowId becomes "active".
    /// </summary>
    public string WindowIdOrDefault()
        => string.IsNullOrWhiteSpace(WindowId)
            ? "active"
            : WindowId.Trim();
}
