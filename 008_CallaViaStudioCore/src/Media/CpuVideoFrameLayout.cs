/*
 * Computes the smallest buffer length, in bytes, that a CPU frame of a given width, height, stride
 * and pixel format must have, and gives the plane offsets for planar 4:2:0 buffers. Only the final
 * row of the last plane is counted at its visible width rather than a full stride, so a buffer cut
 * just after the last pixel is accepted.
 */
namespace CallaVia.Studio.Core.Media;

public static class CpuVideoFrameLayout
{
    public static bool TryGetRequiredBytes(int width, int height, int stride, VideoSurfaceDescriptor surface, out int requiredBytes)
    {
        requiredBytes = 0;
        long required;
        // NV12 and P010 are handed to the bi-planar layout before any check below, so their rules
        // live entirely there.
        if (surface.PixelFormat == VideoPixelFormat.Nv12 || surface.PixelFormat == VideoPixelFormat.P010)
        {
            return BiPlanarCpuFrameLayout.TryGetRequiredBytes(width, height, stride, surface, out requiredBytes);
        }
        if (!surface.IsSpecified || width <= 0 || height <= 0) return false;
        switch (surface.PixelFormat)
        {
            case VideoPixelFormat.Yuv420P:
            {
                if ((width & 1) != 0 || (height & 1) != 0 || (stride & 1) != 0 || stride < width) return false;
                long chromaStride = stride / 2L;
                // The V plane's last row needs only width/2 bytes; for width 4, height 4, stride 4
                // this gives 16 + 2·2 + 2·1 + 2 = 24.
                required = (long)stride * height + chromaStride * (height / 2L) + chromaStride * (height / 2L - 1L) + width / 2L;
                break;
            }
            case VideoPixelFormat.Uyvy:
            case VideoPixelFormat.Yuy2:
            case VideoPixelFormat.Yvyu:
                // These packed 4:2:2 formats use two bytes per pixel and pair pixels, so width
                // must be even.
                if ((width & 1) != 0 || stride < (long)width * 2L) return false;
                required = (long)stride * (height - 1L) + (long)width * 2L;
                break;
            case VideoPixelFormat.Bgra8:
                if (stride < (long)width * 4L) return false;
                required = (long)stride * (height - 1L) + (long)width * 4L;
                break;
            case VideoPixelFormat.Gray8:
                if (stride < width) return false;
                required = (long)stride * (height - 1L) + width;
                break;
            case VideoPixelFormat.V210:
                if ((width & 1) != 0 || stride < V210Layout.MinimumRowBytes(width) || stride % 16 != 0) return false;
                required = (long)stride * (height - 1L) + V210Layout.MinimumRowBytes(width);
                break;
            default:
                return false;
        }
        // All sums are done in long so large strides cannot wrap, and any result past int.MaxValue
        // is rejected.
        if (required > int.MaxValue) return false;
        requiredBytes = (int)required;
        return true;
    }

    /// <summary>
    /// Returns the byte distance between rows of each half-resolution chroma plane in
    /// <see cref="VideoPixelFormat.Yuv420P"/>.
    /// </summary>
    public static int Yuv420PChromaStride(int stride) => stride / 2;

    /// <summary>
    /// checked makes an oversized product throw OverflowException instead of wrapping.
    /// </summary>
    public static int Yuv420PUOffset(int stride, int height) => checked(stride * height);

    public static int Yuv420PVOffset(int stride, int height) =>
        checked(stride * height + Yuv420PChromaStride(stride) * (height / 2));
}
