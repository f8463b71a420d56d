/*
 * Ends a D3D11 frame read that was entered earlier, named by its lease identity.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraD3D11FrameLeaseOwner
{
    void ExitD3D11FrameRead(in CameraD3D11FrameLeaseIdentity identity);
}
