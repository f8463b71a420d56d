using CefSharp;
using CefSharp.OffScreen;
using CefSharp.Structs;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Hands CEF paints of the view to the engine: shared textures to the accelerated path, pixel
/// buffers to the CPU fallback. Each delivery is admitted under the session epoch that created the
/// handler, so paints after Stop or from an older session are dropped.
/// </summary>
internal sealed class BrowserRenderHandler(ChromiumWebBrowser browser, CefBrowserEngine engine) : IRenderHandler, IDisposable
{
    private readonly ObserverNotificationAdmission.Epoch _epoch = engine.CallbackEpoch;
    private long _acceleratedPaints;
    private long _cpuPaints;
    private volatile bool _disposed;

    public long AcceleratedPaints => Interlocked.Read(ref _acceleratedPaints);
    public long CpuPaints => Interlocked.Read(ref _cpuPaints);

    public ScreenInfo? GetScreenInfo() => new() { DeviceScaleFactor = browser.DeviceScaleFactor };

    public Rect GetViewRect() => new(0, 0, browser.Size.Width, browser.Size.Height);

    public void OnAcceleratedPaint(PaintElementType type, Rect dirtyRect, AcceleratedPaintInfo acceleratedPaintInfo)
    {
        // Popup widgets are not part of the captured view.
        if (_disposed || type != PaintElementType.View || !engine.TryEnterObserverNotification(_epoch))
        {
            return;
        }

        try
        {
            Interlocked.Increment(ref _acceleratedPaints);
            engine.OnAcceleratedFrame(acceleratedPaintInfo.SharedTextureHandle, acceleratedPaintInfo.Format);
        }
        finally
        {
            engine.ExitObserverNotification();
        }
    }

    public void OnPaint(PaintElementType type, Rect dirtyRect, nint buffer, int width, int height)
    {
        if (_disposed || type != PaintElementType.View || !engine.TryEnterObserverNotification(_epoch))
        {
            return;
        }

        try
        {
            Interlocked.Increment(ref _cpuPaints);
            engine.OnCpuFrame(buffer, width, height);
        }
        finally
        {
            engine.ExitObserverNotification();
        }
    }

    public void Dispose() => _disposed = true;
}
