/*
 * Exposes the GPU D3D11 AI mask processor through one read-only property.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface IGpuD3D11AiMaskCapabilitySource
{
    IGpuD3D11AiMaskProcessor GpuD3D11AiMaskProcessor { get; }
}
