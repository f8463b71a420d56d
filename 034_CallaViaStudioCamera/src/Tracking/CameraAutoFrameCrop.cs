/*
 * Crop rectangle stamped with a source frame version and rotation; FullFrame returns X and Y of 0
 * and Width and Height of 1, defaulting the version to 0 and the rotation to Angle0.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Tracking;

public readonly record struct CameraAutoFrameCrop(
    float X,
    float Y,
    float Width,
    float Height,
    long SourceFrameVersion,
    VideoRotation Rotation)
{
    public static CameraAutoFrameCrop FullFrame(
        long sourceFrameVersion = 0,
        VideoRotation rotation = VideoRotation.Angle0)
        => new(0, 0, 1, 1, sourceFrameVersion, rotation);
}
