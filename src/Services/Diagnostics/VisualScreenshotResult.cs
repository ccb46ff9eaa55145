/*
 * Immutable screenshot outcome holding a success flag, mode and window id, plus an optional file
 * path, content type, size, dimensions, inline Base64 data or error text.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record VisualScreenshotResult(
    bool Succeeded,
    string Mode,
    string WindowId,
    string? FilePath = null,
    string? ContentType = null,
    long? SizeBytes = null,
    int? Width = null,
    int? Height = null,
    string? Base64 = null,
    string? Error = null)
{
    /// <summary>
    /// Builds a result with Succeeded false and every optional field null except Error.
    /// </summary>
    public static VisualScreenshotResult Failed(
        string mode,
        string windowId,
        string error)
        => new(
            Succeeded: false,
            Mode: mode,
            WindowId: windowId,
            Error: error);
}
