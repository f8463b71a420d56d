using CallaVia.Studio.Engine.VirtualCamera;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Engine-layer abstraction: real-time NV12 frame writer to a virtual camera device.
/// Concrete implementations live in Platform projects (e.g. LinuxV4L2VCamBackend).
/// Never use reflection inside Engine to reach Platform; this interface is the seam.
/// </summary>
public interface IVirtualCameraBackend : IDisposable
{
    /// <summary>
    /// Set between a successful StartAsync and StopAsync.
    /// </summary>
    bool IsRunning { get; }

    Task StartAsync(VCamConfig config);
    Task StopAsync();

    /// <summary>
    /// Write one NV12 frame. yPtr points to width×height Y plane, uvPtr to width×height/2 UV plane.
    /// stride is bytes per row (may exceed width for alignment). Called from the render thread.
    /// </summary>
    void WritePixels(nint yPtr, int yStride, nint uvPtr, int uvStride, long ptsNs);

    /// <summary>
    /// Raised for device-side failures, possibly on a thread other than the caller's.
    /// </summary>
    event Action<Exception>? ErrorOccurred;
}
