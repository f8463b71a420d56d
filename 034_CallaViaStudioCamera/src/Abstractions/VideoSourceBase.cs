/*
 * Base for video sources: subclasses raise the shared FrameCaptured event through one protected
 * helper.
 */
using SkiaSharp;

namespace CallaVia.Studio.Camera.Abstractions;

public abstract class VideoSourceBase : IVideoSource {
    public event Action<SKBitmap> FrameCaptured;
    public abstract void StartCapture();
    public abstract void StopCapture();
    public abstract void Dispose();
    /// <summary>
    /// Does nothing when no handler has subscribed.
    /// </summary>
    protected void OnFrameCaptured(SKBitmap bitmap) => FrameCaptured?.Invoke(bitmap);
}
