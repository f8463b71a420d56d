/*
 * Read view of one borrowed CPU camera frame: pointer, geometry, timing, color description, and
 * the owner and identity of its lease.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions
{
    public readonly record struct CameraFrameReadAccess(
        nint Data,
        int Width,
        int Height,
        int Stride,
        long PresentationTimestampNs,
        long FrameVersion,
        VideoSurfaceDescriptor SurfaceDescriptor,
        ICameraFrameLeaseOwner Owner,
        CameraFrameLeaseIdentity Identity)
    {
        public VideoRotation Rotation { get; init; } = VideoRotation.Rotate0;
        public CameraFrameTiming Timing { get; init; }
        public bool IsFullRange => SurfaceDescriptor.Color.Range == VideoColorRange.Full;
        public bool IsBt709 => SurfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
        /// <summary>
        /// Requires a non-null pointer, a layout CpuVideoFrameLayout accepts for these dimensions,
        /// stride and descriptor, a positive version, an owner and a valid identity.
        /// </summary>
        public bool IsValid =>
            Data != IntPtr.Zero &&
            CpuVideoFrameLayout.TryGetRequiredBytes(
                Width,
                Height,
                Stride,
                SurfaceDescriptor,
                out _) &&
            FrameVersion > 0 &&
            Owner != null &&
            Identity.IsValid;
    }
}
