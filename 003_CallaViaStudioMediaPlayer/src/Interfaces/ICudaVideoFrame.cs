using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// A video frame that exposes a CUDA-visible descriptor together with the
/// playback generation it belongs to.
/// </summary>
public interface ICudaVideoFrame : IVideoFrame
{
    /// <summary>
    /// Lets consumers recognise frames from an earlier playback generation.
    /// </summary>
    long PlaybackGeneration { get; }
    /// <summary>
    /// Returns false when no CUDA descriptor is available for this frame.
    /// </summary>
    bool TryGetCudaFrame(out CudaFrameDescriptor frame);
}
