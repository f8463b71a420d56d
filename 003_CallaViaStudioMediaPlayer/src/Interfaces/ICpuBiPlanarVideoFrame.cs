namespace CallaVia.Studio.MediaPlayer.Interfaces;

using CallaVia.Studio.Core.Media;

/// <summary>
/// A video frame whose BiPlanar planes can be read from CPU memory.
/// </summary>
public interface ICpuBiPlanarVideoFrame : IVideoFrame
{
    /// <summary>
    /// Returns false when the planes cannot be read from CPU memory. The descriptor is then not
    /// meaningful.
    /// </summary>
    bool TryGetCpuBiPlanarFrame(out CpuBiPlanarFrameDescriptor frame);
}
