/*
 * Reports the frame version and tries entering a read expected at a given version.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraFrameLeaseSource
{
    long FrameVersion { get; }

    bool TryEnterFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access);
}
