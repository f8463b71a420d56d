using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.VirtualCamera;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Loopback camera capture feeding composited RGBA frames to VirtualCameraService.
/// </summary>
public interface IVirtualCameraCapture
{
    /// <summary>
    /// Width, height and frame rate describe the composited RGBA frames forwarded to the virtual
    /// cameras.
    /// </summary>
    Task StartCaptureAsync(int width, int height, int frameRate, bool adaptiveFps = true, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Create a dedicated virtual camera channel; while capture is running the base content is
    /// forwarded to the host according to <paramref name="fps"/>: 0 = live continuous (every
    /// compositor frame), otherwise a rate-limited snapshot cadence. Returns its channel id.
    /// </summary>
    Task<string> AddVirtualCameraAsync(string displayName, int fps = 0, VCamContentSpec? content = default);

    /// <summary>
    /// Remove a hot-added channel created via <see cref="AddVirtualCameraAsync"/> (channels from the
    /// initial config are not removable). Also releases the source format hint when tracked.
    /// </summary>
    Task RemoveVirtualCameraAsync(string channelId);

    /// <summary>
    /// Delete the on-disk source config for a camera by its human-readable display name (empty/unknown
    /// name = act on the most recently engaged camera). Host teardown nulls its entry but the per-name
    /// files persist otherwise, so once the camera's gone the next engage would resume a stale config
    /// from disk.
    /// </summary>
    void DeleteVirtualCameraFiles(string displayName);

    /// <summary>
    /// Returns a bool rather than throwing, so a caller can react when filters were not applied to
    /// the channel.
    /// </summary>
    bool SetVirtualCameraFilters(string channelId, IReadOnlyList<FilterConfig> filters);

    /// <summary>
    /// Loopback virtual cameras currently registered with the host. Fed by the host's packed
    /// per-camera talkback offers so the editor can list the
    /// scene's virtual cameras as chat audio peers — a virtual camera is the scene's audio-producing
    /// resource, so it must appear alongside its media elements. Empty until a host is connected.
    /// </summary>
    IReadOnlyList<VCamCameraInfo> VirtualCameras { get; }

    /// <summary>
    /// Stop every virtual camera without stopping main capture (e.g. no active virtual camera destination
    /// remains and screen/WebRTC still need frames).
    /// </summary>
    Task DisableVirtualCameraAsync();

    /// <summary>
    /// Forward a content update for an existing virtual camera channel to the host so the VC shows that
    /// spec's content instead. Returns false unless overridden by the implementation.
    /// </summary>
    bool SetVirtualCameraContent(string channelId, VCamContentSpec content) => false;
}
