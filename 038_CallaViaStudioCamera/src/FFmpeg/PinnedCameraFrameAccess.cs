using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Identity of one pinned SDK frame lease.
/// </summary>
internal readonly record struct PinnedCameraFrameLeaseIdentity(
    long LeaseToken,
    long OwnerGeneration,
    int ResourceSlot,
    long ResourceGeneration);

/// <summary>
/// Read-only access to one pinned linear CPU plane until its owning frame is disposed.
/// </summary>
internal readonly record struct PinnedCameraFrameReadAccess(
    nint Data,
    int Width,
    int Height,
    int Stride,
    long PresentationTimestampNs,
    long FrameVersion,
    VideoSurfaceDescriptor SurfaceDescriptor,
    PinnedCameraFrameLeaseIdentity Identity)
{
    public CameraFrameTiming Timing { get; init; }
    /// <summary>
    /// Full range means luma and chroma use the whole 0-255 code span rather than the limited
    /// studio range.
    /// </summary>
    public bool IsFullRange => SurfaceDescriptor.Color.Range == VideoColorRange.Full;
    /// <summary>
    /// Only BT.709 is distinguished here; any other matrix, including unspecified, reads as false.
    /// </summary>
    public bool IsBt709 => SurfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
}
