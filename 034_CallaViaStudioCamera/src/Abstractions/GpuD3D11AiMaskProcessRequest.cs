/*
 * Parameters for one D3D11 AI mask pass: BGRA input and A8 output textures, size, versions and
 * rotation.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

public readonly record struct GpuD3D11AiMaskProcessRequest(
    nint InputBgraTexture,
    nint OutputA8Texture,
    int Width,
    int Height,
    long SourceFrameVersion,
    long DeviceGeneration)
{
    public VideoRotation Rotation { get; init; } = VideoRotation.Rotate0;
}
