/*
 * Converts one captured RGBA frame into a new BGRA buffer, wraps that buffer in an SKBitmap
 * without copying it, and passes the bitmap to Dispatch.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CallaVia.Studio.Lib.Sources;

public sealed partial class FlashCapVideoSource
{
    // RGBA32→BGRA32: swaps the red and blue bytes of each pixel into a separate buffer, keeping alpha
    private unsafe void SwapRedBlueChannels(byte[] buffer, int offset,
                                            int width, int height)
    {
        // Runs when the bitmap releases its pixels and frees the pin, so the buffer becomes
        // movable and collectable again.
        static void ReleasePixels(IntPtr addr, object? ctx)
            => ((GCHandle)ctx!).Free();

        try
        {
            var bgra = new byte[width * height * 4];

            // Reads width × height × 4 bytes starting at offset in the source buffer.
            fixed (byte* src = &buffer[offset])
            fixed (byte* dst = bgra)
            {
                var s = src;
                var d = dst;
                int pixels = width * height;
                for (int i = 0; i < pixels; i++, s += 4, d += 4)
                {
                    d[0] = s[2];
                    d[1] = s[1];
                    d[2] = s[0];
                    d[3] = s[3];
                }
            }

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            // Pinned so the address stays fixed while the bitmap uses it; the handle is passed as
            // the release context.
            var pinned = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            var skBmp = new SKBitmap();
            skBmp.InstallPixels(info, pinned.AddrOfPinnedObject(), width * 4, ReleasePixels, pinned);
            Dispatch(skBmp);
        }
        catch (Exception) { /* Conversion failure - ignore single frame */ }
    }
}
