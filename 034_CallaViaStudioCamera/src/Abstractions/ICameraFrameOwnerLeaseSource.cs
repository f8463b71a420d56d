/*
 * Combines the lease source and owner roles, adding an owner-level attempt to enter a frame read.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraFrameOwnerLeaseSource : ICameraFrameLeaseSource, ICameraFrameLeaseOwner
{
    bool TryEnterOwnerFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access);
}
