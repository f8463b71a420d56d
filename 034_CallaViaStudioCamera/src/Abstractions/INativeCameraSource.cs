using System;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Native camera source exposing BGRA frames through a pointer (no SKBitmap).
/// Latest-frame-only semantics: a new <see cref="FrameCaptured"/> invocation supersedes the previous pointer.
/// Subscribers must not retain <see cref="nint"/> beyond the translator callback scope.
/// For off-callback copies, cancel/quiesce the copier, then call <see cref="Stop"/> followed by <see cref="Dispose"/> on the owner.
/// </summary>
public interface INativeCameraSource : IDisposable
{
    /// <summary>
    /// Invoked on the capture thread when a new frame is available.
    /// Subscribers must treat <see cref="nint"/> as valid ONLY for the duration of the invocation (copy before returning if retention is required).
    /// Parameters: pointer, width, height, isGpu (true = BGRA pointer on D3D11 shared texture, false = CPU MemoryMapper buffer), isFormat10Bit, frameVersion.
    /// After <see cref="Stop"/> returns, the old pointer is stale: a consumer must cancel/drain its shared-buffer copier and release any shared texture view before calling <see cref="Dispose"/>, or use a locked pixel view for a synchronous snapshot.
    /// Frame versions increase but are not continuous counters and are not comparable across sources.
    /// </summary>
    event Action<nint, int, int, bool, bool, long>? FrameCaptured;

    /// <summary>
    /// Invoked on the capture thread with a reason when the native device is lost and recovery is about to start.
    /// Subscribers should drop cached device-bound resources (textures bound to the lost device, staging buffers).
    /// </summary>
    event Action<string>? DeviceLost;

    /// <summary>
    /// Invoked on the capture thread after the native device recovers and capture is restarted.
    /// Subscribers may re-acquire device-bound resources (new textures, staging buffers).
    /// </summary>
    event Action? DeviceRestored;

    /// <summary>
    /// Size of the captured frames in pixels.
    /// </summary>
    int Width { get; }
    int Height { get; }
    bool IsCapturing { get; }
    /// <summary>
    /// Count of frames so far; unlike frame versions, it says nothing about which frame a pointer
    /// belongs to.
    /// </summary>
    long FrameCount { get; }
    CameraCaptureBackend Backend { get; }
    CameraCaptureSettings SupportedSettings { get; }
    /// <summary>
    /// Settable capture options; SupportedSettings reports what the device itself supports.
    /// </summary>
    CameraCaptureOptions Options { get; set; }

    /// <summary>
    /// Stop must come before Dispose so frame copiers can be drained while the old pointer is still
    /// being retired.
    /// </summary>
    void Start();
    void Stop();
}
