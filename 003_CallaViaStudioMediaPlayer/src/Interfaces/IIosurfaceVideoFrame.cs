/*
 * Lets a video frame offer an IOSurface descriptor through a Try-style out parameter.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

public interface IIosurfaceVideoFrame : IVideoFrame
{
    bool TryGetIosurface(out IosurfaceFrameDescriptor frame);
}
