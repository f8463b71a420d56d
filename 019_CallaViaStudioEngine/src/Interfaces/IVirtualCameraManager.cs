using CallaVia.Studio.Engine.VirtualCamera;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Engine-layer abstraction for the virtual camera subsystem.
/// Owns N independent VCam channels bound to external sceneObject SR captures.
/// Per-camera CallaVia crop contracts: each camera carries its own <see cref="VCamCropPlan"/>
/// and optional filtered fill callback.
/// Multi-camera + WGC capture binding planes.
/// </summary>
/// <remarks>
/// <para>concrete impl: <c>CallaVia.Studio.Engine.VirtualCamera.VirtualCameraManager</c>.</para>
/// <para>Layering note: this interface deliberately does NOT expose the legacy
///    single-camera <c>Start / Stop / StopAsync / WriteScenePixels</c> API. Those members
///    are reserved for internal use within VirtualCameraManager (driven by AddCameraAsync /
///    scene layer auto-start hook). External callers (control panel) go through
///    AddCameraAsync / RemoveCameraAsync / StopAllAsync.</para>
/// </remarks>
public interface IVirtualCameraManager : IDisposable
{
    /// <summary>
    /// True when at least one channel is running.
    /// </summary>
    bool HasAnyRunning { get; }

    IReadOnlyList<VCamCameraInfo> Cameras { get; }

    /// <summary>
    /// Spin up a new channel bound to the supplied config. Returns channelId (= DevicePath
    /// as decoupling key). Pass
    /// <paramref name="gpuCopyCallback"/> for the HardwareCaptureSource fast path (GPU-to-GPU
    /// texture copy from the MLT NV12 texture to the channel's shared texture).
    /// <paramref name="crop"/> carries per-camera CallaVia.Studio.Core.SourceCropResolver output.
    /// <paramref name="cpuFillCallback"/> is the filtered CPU writer invoked when the
    /// channel runs on the CPU path (nullptr-fd, cpu-write, unfiltered-channel safety gate);
    /// returning false reports a fill-step failure to CameraError.
    /// </summary>
    Task<string> AddCameraAsync(
        VCamConfig config,
        VCamGpuCopyCallback? gpuCopyCallback = null,
        VCamCropPlan? crop = null,
        Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? cpuFillCallback = null);

    /// <summary>
    /// channelId is the string AddCameraAsync returned, which is the device path.
    /// </summary>
    Task RemoveCameraAsync(string channelId);

    Task StopAllAsync();

    // I-C6: Finalizer may call dispose on already-disposed managed objects; final-release cleanup
    // (unlink C-SHM / release owned textures) is synchronous wait-bounded so the loopback queue
    // does not see a stale owner within ~100ms of reclaim.

    /// <summary>
    /// I-C5: best-effort post-dispose unlink of kernel-managed loopback backing files.
    /// No-op for SHM (Dispose unlinks synchronously); critical for loopback where v4l2
    /// VIDIOC_QBUF/STREAMON may complete AFTER Dispose returns. Platform impl must retain
    /// the device path beyond logical dispose so this can complete the cleanup.
    /// </summary>
    void DeleteChannelBackingFiles(string channelId);

    /// <summary>
    /// Arguments are the channel id and the exception raised on that channel.
    /// </summary>
    event Action<string, Exception>? CameraError;
}
