/*
 * Works out the smallest buffer that can hold a two-plane 4:2:0 CPU frame of the given size and
 * stride, returning false instead of throwing for any layout it cannot describe.
 */
namespace CallaVia.Studio.Core.Media;

public static class BiPlanarCpuFrameLayout
{
    public static bool TryGetRequiredBytes(int width, int height, int stride, VideoSurfaceDescriptor surface, out int requiredBytes)
    {
        requiredBytes = 0;
        int bytesPerSample = surface.PixelFormat switch
        {
            VideoPixelFormat.Nv12 => 1,
            VideoPixelFormat.P010 => 2,
            _ => 0,
        };
        // Odd widths or heights are rejected because the chroma plane is half size in both
        // directions, and the stride must cover a full row of whole samples.
        if (bytesPerSample == 0 || !surface.IsSpecified || surface.AlphaMode != VideoAlphaMode.Opaque
            || width <= 0 || height <= 0 || ((width | height) & 1) != 0
            || stride < (long)width * bytesPerSample || stride % bytesPerSample != 0)
        {
            return false;
        }

        // The buffer spans height luma rows plus height/2 chroma rows, but the last row needs only
        // its pixel bytes. For example, 8-bit 4x2 with stride 4 gives (2+1-1)*4+4 = 12.
        long required = ((height + height / 2L - 1L) * stride) + ((long)width * bytesPerSample);
        if (required > int.MaxValue)
        {
            return false;
        }

        requiredBytes = (int)required;
        return true;
    }
}
