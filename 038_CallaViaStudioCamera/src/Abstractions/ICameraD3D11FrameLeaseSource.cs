/*
 * Gives leased read access to a D3D11 frame. The caller passes the frame version it expects and
 * its own device binding, and receives access only when TryEnterD3D11FrameRead returns true.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraD3D11FrameLeaseSource : ICameraPathTelemetrySource
{
    long D3D11FrameVersion { get; }
    CameraGpuRouteSnapshot GpuRoute { get; }
    bool TryEnterD3D11FrameRead(
        long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access);
    CameraGpuPathSnapshot GetGpuPathSnapshot();
}
