/*
 * Checks whether a D3D11 frame read is valid, or derives a retained read access from an original
 * one. When either call returns false, it gives the cause as a retention failure value.
 */
namespace CallaVia.Studio.Camera.Abstractions;

internal interface ICameraD3D11FrameRetainer
{
    bool TryValidateD3D11FrameRead(
        in CameraD3D11FrameReadAccess frame,
        out CameraD3D11FrameRetentionFailure failure);

    bool TryRetainD3D11FrameRead(
        in CameraD3D11FrameReadAccess original,
        out CameraD3D11FrameReadAccess retained,
        out CameraD3D11FrameRetentionFailure failure);
}
