/*
 * Exposes the GPU D3D11 camera denoise processor through one read-only property.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface IGpuD3D11CameraDenoiseCapabilitySource
{
    IGpuD3D11CameraDenoiseProcessor GpuD3D11CameraDenoiseProcessor { get; }
}
