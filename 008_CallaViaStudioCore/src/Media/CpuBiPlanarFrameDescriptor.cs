/*
 * Carries a retained CPU bi-planar frame's pointer, size, stride, buffer length and surface;
 * Validate throws unless these describe one complete buffer.
 */
namespace CallaVia.Studio.Core.Media;

public readonly record struct CpuBiPlanarFrameDescriptor(
    nint DataPointer,
    int Width,
    int Height,
    int Stride,
    int BufferLength,
    VideoSurfaceDescriptor SurfaceDescriptor)
{
    public void Validate()
    {
        var bufferStart = DataPointer.ToInt64();
        // Rejects a non-positive address, an empty buffer, a layout BiPlanarCpuFrameLayout cannot
        // size, a buffer shorter than that size, or an extent running past nint.MaxValue.
        if (bufferStart <= 0 || BufferLength <= 0 ||
            !BiPlanarCpuFrameLayout.TryGetRequiredBytes(Width, Height, Stride, SurfaceDescriptor, out var requiredBytes) ||
            BufferLength < requiredBytes ||
            bufferStart > nint.MaxValue - BufferLength)
        {
            throw new ArgumentException("A CPU bi-planar frame requires valid contiguous planes and a complete retained buffer extent.");
        }
    }
}
