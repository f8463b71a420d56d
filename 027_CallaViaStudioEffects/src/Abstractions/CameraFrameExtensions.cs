/*
 * Maps camera frame formats to pixel sizes, minimum row lengths and surface capability flags.
 */
namespace CallaVia.Studio.Effects.Abstractions;

public static class CameraFrameExtensions
{
    /// <summary>
    /// Only Bgra8888 has a size; any other format, Nv12 included, gives 0.
    /// </summary>
    public static int BytesPerPixel(this CameraFrameFormat format) => format switch
    {
        CameraFrameFormat.Bgra8888 => 4,
        _ => 0,
    };

    /// <summary>
    /// Bgra8888 at width 640 gives 2560 bytes; formats with size 0 give 0.
    /// </summary>
    public static int MinStride(this CameraFrameFormat format, int width) => format.BytesPerPixel() * width;

    /// <summary>
    /// Any pair outside the four listed maps to None.
    /// </summary>
    public static FrameSurfaceCapabilities ToCapability(this CameraFrameFormat format, CameraFrameMemSpace memSpace) => (format, memSpace) switch
    {
        (CameraFrameFormat.Bgra8888, CameraFrameMemSpace.CpuPinned)     => FrameSurfaceCapabilities.CpuBgra,
        (CameraFrameFormat.Nv12,     CameraFrameMemSpace.CpuPinned)     => FrameSurfaceCapabilities.CpuNv12,
        (CameraFrameFormat.Bgra8888, CameraFrameMemSpace.GpuD3D11)      => FrameSurfaceCapabilities.GpuD3D11Bgra,
        (CameraFrameFormat.Nv12,     CameraFrameMemSpace.GpuD3D11)      => FrameSurfaceCapabilities.GpuD3D11Nv12,
        _ => FrameSurfaceCapabilities.None,
    };
}
