using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// A video frame that exposes a DRM dma-buf descriptor.
/// </summary>
public interface IDmaBufVideoFrame : IVideoFrame
{
    /// <summary>
    /// Returns false when the frame has no dma-buf to expose.
    /// </summary>
    bool TryGetDmaBuf(out DmaBufFrameDescriptor frame);
}
