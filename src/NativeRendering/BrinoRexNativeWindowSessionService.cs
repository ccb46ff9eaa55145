/*
 * Declares the native window session contract and enums for renderer hosting mode, renderer
 * platform and scene restore mode. A session exposes its session id, renderer id, title and closed
 * state. It raises Closed and closes through a cancellable CloseAsync. Because it is also
 * IAsyncDisposable, callers can release it with await using.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.NativeRendering;

public interface IBrinoRexNativeWindowSession : IAsyncDisposable
{
    string SessionId { get; }

    string RendererId { get; }

    string Title { get; }

    bool IsClosed { get; }

    event EventHandler<BrinoRexNativeWindowSessionClosedEventArgs> Closed;

    ValueTask CloseAsync(CancellationToken cancellationToken = default);
}

public enum BrinoRexNativeRendererHostingMode
{
    EmbeddedSurface,
    MauiWindow,
    ExternalNativeWindow
}

public enum BrinoRexNativeRendererPlatform
{
    Custom,
    BlazorWebView,
    MauiNative,
    MauiGraphicsView,
    SkiaSharp,
    MacCatalystUIKit,
    MacCatalystAppKit,
    IosUIKit,
    AndroidNative,
    WindowsWinUI
}

public enum BrinoRexNativeRendererSceneRestoreMode
{
    Transient,
    PlatformRestorable
}
