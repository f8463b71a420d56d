using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Browser source interface for rendering web content into the scene.
/// </summary>
public interface IBrowserSource : IBrowserInteractive, CallaVia.Studio.Core.ICaptureRouteTelemetrySource
{
    event Action<BrowserCpuFrame> RawFrameAvailable;
    event Action<nint, int, int, int, long> AudioPacketReady;
    event Action AudioStreamBoundary;

    /// <summary>True while the browser's output is live.</summary>
    bool IsRunning { get; }

    void Navigate(string url);
    void Resize(int width, int height);
    void GoBack();
    void GoForward();
    void Reload(bool ignoreCache);
    /// <summary>
    /// The empty add/remove lets implementers without GPU frames accept subscriptions silently, so
    /// the event is never raised for them.
    /// </summary>
    event Action<nint, int, int>? GpuFrameReady { add { } remove { } }
    /// <summary>
    /// Zero by default, meaning no capture texture is exposed.
    /// </summary>
    nint CaptureTexturePointer => nint.Zero;
}
