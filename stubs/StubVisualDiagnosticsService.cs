// Stand-in for the app's visual diagnostics, which capture the real WebView and windows in the app:
// a screenshot writes a small blank PNG where asked and reports its real size, and a recording
// writes such PNG frames at its frame rate until it is stopped.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs;

public sealed class StubVisualDiagnosticsService(StubPage page) : IVisualDiagnosticsService
{
    private const int Width = 320;
    private const int Height = 200;

    private sealed record Recording(VisualRecordingStartRequest Request, string Directory, DateTime StartedAt, CancellationTokenSource Stop, Task<List<VisualRecordingFrameInfo>> Frames);

    private readonly ConcurrentDictionary<string, Recording> _recordings = new();

    public Task<VisualDiagnosticsCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualDiagnosticsCapabilities(
            true,
            [new(VisualCaptureModes.WebView, true), new(VisualCaptureModes.AppWindow, true), new(VisualCaptureModes.SystemWindow, false, "System window capture needs OS screen recording permission.")],
            SupportsRecording: true,
            MinFrameRate: 1,
            MaxFrameRate: 30,
            RecommendedFrameRate: 10));

    public Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<DiagnosticsWindowInfo>>([new DiagnosticsWindowInfo("main", page.Title, true, "app", Width: Width, Height: Height)]);

    public async Task<VisualScreenshotResult> CaptureScreenshotAsync(VisualScreenshotRequest request, CancellationToken cancellationToken = default)
    {
        var (mode, windowId) = (request.ModeOrDefault(), request.WindowIdOrDefault());
        if (CheckTarget(mode, windowId) is { } error)
        {
            return VisualScreenshotResult.Failed(mode, windowId, error);
        }

        var directory = request.OutputDirectory ?? Path.Combine(Path.GetTempPath(), "brinorex-diagnostics");
        var path = Path.Combine(directory, Path.GetFileName(request.FileName ?? $"screenshot-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.png"));
        var png = await WritePngAsync(path, cancellationToken);
        return new VisualScreenshotResult(true, mode, windowId, path, "image/png", png.Length, Width, Height, request.IncludeBase64 ? Convert.ToBase64String(png) : null);
    }

    public Task<VisualRecordingStartResult> StartRecordingAsync(VisualRecordingStartRequest request, CancellationToken cancellationToken = default)
    {
        var frameRate = Math.Clamp(request.FrameRateOrDefault(), 1, 30);
        if (CheckTarget(request.ModeOrDefault(), request.WindowIdOrDefault()) is { } error)
        {
            return Task.FromResult(VisualRecordingStartResult.Failed(frameRate, error));
        }

        var id = Guid.NewGuid().ToString("N");
        var directory = request.OutputDirectory ?? Path.Combine(Path.GetTempPath(), "brinorex-diagnostics", id);
        var stop = new CancellationTokenSource();
        _recordings[id] = new Recording(request, directory, DateTime.Now, stop, RecordAsync(directory, frameRate, stop.Token));
        return Task.FromResult(new VisualRecordingStartResult(true, id, frameRate, directory));
    }

    public async Task<VisualRecordingResult> StopRecordingAsync(VisualRecordingStopRequest request, CancellationToken cancellationToken = default)
    {
        if (request.RecordingId is null || !_recordings.TryRemove(request.RecordingId, out var recording))
        {
            return VisualRecordingResult.Failed(request.RecordingId ?? "", "No such recording is active.");
        }

        recording.Stop.Cancel();
        var frames = await recording.Frames;
        return new VisualRecordingResult(true, request.RecordingId, recording.Request.ModeOrDefault(), recording.Request.WindowIdOrDefault(),
            Math.Clamp(recording.Request.FrameRateOrDefault(), 1, 30), recording.StartedAt, DateTime.Now, recording.Directory, frames);
    }

    private static string? CheckTarget(string mode, string windowId) =>
        mode is not (VisualCaptureModes.WebView or VisualCaptureModes.AppWindow) ? $"Capture mode '{mode}' is not supported."
        : windowId is not ("active" or "main") ? $"Unknown window '{windowId}'."
        : null;

    /// <summary>
    /// Writes a frame at once and then one per frame interval, up to 600 frames.
    /// </summary>
    private static async Task<List<VisualRecordingFrameInfo>> RecordAsync(string directory, int frameRate, CancellationToken stop)
    {
        var frames = new List<VisualRecordingFrameInfo>();
        try
        {
            while (frames.Count < 600)
            {
                var path = Path.Combine(directory, $"frame-{frames.Count + 1:0000}.png");
                var png = await WritePngAsync(path, CancellationToken.None);
                frames.Add(new VisualRecordingFrameInfo(frames.Count, DateTime.Now, path, png.Length));
                await Task.Delay(1000 / frameRate, stop);
            }
        }
        catch (OperationCanceledException)
        {
        }

        return frames;
    }

    /// <summary>
    /// A white RGB PNG: signature, IHDR, one zlib-compressed IDAT of filter-0 scanlines, IEND.
    /// </summary>
    private static async Task<byte[]> WritePngAsync(string path, CancellationToken cancellationToken)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + Width * 3];
            Array.Fill(row, (byte)255, 1, Width * 3);
            for (var y = 0; y < Height; y++)
            {
                zlib.Write(row);
            }
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 8;
        header[9] = 2;
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        var bytes = png.ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return bytes;
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        stream.Write(number);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        return ~crc;
    }
}
