/*
 * Lets a lease holder end a frame read, identified by lease identity.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraFrameLeaseOwner
{
    void ExitFrameRead(in CameraFrameLeaseIdentity identity);
}
