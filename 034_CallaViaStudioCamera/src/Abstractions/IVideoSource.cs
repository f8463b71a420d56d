using System;
using SkiaSharp;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Unified interface for video sources (webcam, IP camera, etc.)
/// Frames are pushed via FrameCaptured event on capture thread.
/// Latest-frame-only semantics: the last captured frame is retained internally.
/// </summary>
public interface IVideoSource : IDisposable
{
    /// <summary>
    /// Invoked on the capture thread after each frame is decoded and stored.
    /// Subscribers must not retain the bitmap beyond the invocation without copying.
    /// </summary>
    event Action<SKBitmap>? FrameCaptured;

    /// <summary>
    /// Frames arrive through FrameCaptured on the capture thread only between these two calls.
    /// </summary>
    void StartCapture();
    void StopCapture();
}
