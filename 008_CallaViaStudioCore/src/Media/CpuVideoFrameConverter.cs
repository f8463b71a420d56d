/*
 * Converts CPU video frames into packed NV12: a width-by-height luma plane followed by height/2
 * rows of interleaved Cb,Cr pairs. ConvertToNv12 checks the format, even dimensions and buffer
 * sizes, then dispatches on pixel format to a routine that writes into the luma and chroma slices.
 * Layouts with chroma on every row, and BGRA, are processed two source rows at a time, with each
 * pair averaged into one chroma row. Nv12SurfaceOf and PlaneColorOf report the range and matrix
 * the output carries. The fixed-point RGB-to-YUV helpers and the studio expansion are public.
 */
using System.Buffers;

namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Converts a decoded CPU frame into NV12. Layouts: NV12, 4:2:0 planar (I420), the packed
/// 4:2:2 orders UYVY, YUY2 and YVYU (each vertical pair of chroma rows averaged into one),
/// gray as bare luma with neutral chroma, V210 reduced to eight bits, and opaque BGRA
/// through the full-range matrix.
/// </summary>
public static class CpuVideoFrameConverter
{
    /// <summary>
    /// Maps a studio-swing value to full swing: 16 becomes 0, 235 becomes 255, and values outside
    /// 16..235 clamp.
    /// </summary>
    private static readonly byte[] StudioToFullSwing = CreateStudioToFullSwing();

    /// <summary>
    /// BGRA must be opaque because the conversion reads only B, G and R and discards alpha.
    /// </summary>
    public static bool CanConvertToNv12(VideoSurfaceDescriptor surface) =>
        surface.IsSpecified && surface.PixelFormat switch
        {
            VideoPixelFormat.Uyvy or VideoPixelFormat.Nv12 or VideoPixelFormat.Yuv420P
                or VideoPixelFormat.Yuy2 or VideoPixelFormat.Yvyu or VideoPixelFormat.Gray8
                or VideoPixelFormat.V210 => true,
            VideoPixelFormat.Bgra8 => surface.AlphaMode == VideoAlphaMode.Opaque,
            _ => false
        };

    /// <summary>
    /// The NV12 surface a frame converted from <paramref name="surface"/> carries.
    /// </summary>
    public static VideoSurfaceDescriptor Nv12SurfaceOf(VideoSurfaceDescriptor surface)
    {
        var (isFullRange, usesBt709) = PlaneColorOf(surface);
        return VideoSurfaceDescriptor.CreateNv12Srgb(isFullRange, usesBt709);
    }

    /// <summary>
    /// A converted frame's plane color: RGB layouts come out full range and not BT.709,
    /// YUV layouts keep their own range and matrix.
    /// </summary>
    public static (bool IsFullRange, bool UsesBt709) PlaneColorOf(VideoSurfaceDescriptor surface)
    {
        if (!surface.IsSpecified)
        {
            throw new ArgumentException("An unspecified surface has no plane colour.", nameof(surface));
        }
        if (!surface.IsYuv)
        {
            // RGB layouts are converted through the full-range matrix.
            return (IsFullRange: true, UsesBt709: false);
        }
        // YUV input keeps its own range; any matrix other than BT.709 is reported as not BT.709.
        return (IsFullRange: surface.Color.Range == VideoColorRange.Full,
            UsesBt709: surface.Color.Matrix == VideoMatrixCoefficients.Bt709);
    }

    /// <summary>
    /// Weights sum to 256 and the +128 rounds. For white, (256*255+128)&gt;&gt;8 = 255.
    /// </summary>
    public static byte FullRangeLuma(int r, int g, int b) =>
        ClampByte((77 * r + 150 * g + 29 * b + 128) >> 8);

    /// <summary>
    /// Weights sum to zero, so any gray gives 128. Blue (0,0,255) gives (32640+128)&gt;&gt;8+128 =
    /// 256, which clamps to 255.
    /// </summary>
    public static byte FullRangeCb(int r, int g, int b) =>
        ClampByte(((-43 * r - 85 * g + 128 * b + 128) >> 8) + 128);

    /// <summary>
    /// Weights also sum to zero, so gray lands on 128. The shift floors negative sums toward minus
    /// infinity.
    /// </summary>
    public static byte FullRangeCr(int r, int g, int b) =>
        ClampByte(((128 * r - 107 * g - 21 * b + 128) >> 8) + 128);

    /// <summary>
    /// Table lookup: 16 gives 0, and 126 gives 110*255/219 = 128.08, so 128.
    /// </summary>
    public static byte ExpandStudioRgb(byte value) => StudioToFullSwing[value];

    /// <summary>The NV12 frame size for these dimensions: luma plane then interleaved chroma.</summary>
    public static int Nv12Bytes(int width, int height) => checked(width * height + width * (height / 2));

    /// <summary>
    /// Converts the described frame into <paramref name="nv12"/>, which must hold
    /// <see cref="Nv12Bytes"/> bytes.
    /// </summary>
    public static void ConvertToNv12(
        ReadOnlySpan<byte> source, int width, int height, int stride, VideoSurfaceDescriptor surface,
        Span<byte> nv12)
    {
        if (!CanConvertToNv12(surface))
        {
            throw new ArgumentException($"No NV12 conversion for {surface.PixelFormat} ({surface.AlphaMode}).", nameof(surface));
        }
        // Every routine works on 2x2 blocks, so odd sizes are refused rather than leaving a last
        // row or column unconverted.
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0)
        {
            throw new ArgumentException("NV12 conversion needs positive even dimensions.", nameof(width));
        }

        // CpuVideoFrameLayout decides how many source bytes this layout, size and stride needs; a
        // false return means it cannot size them.
        if (!CpuVideoFrameLayout.TryGetRequiredBytes(width, height, stride, surface, out var required) ||
            source.Length < required)
        {
            throw new ArgumentException("The source does not hold a complete frame of this layout.", nameof(source));
        }
        if (nv12.Length < Nv12Bytes(width, height))
        {
            throw new ArgumentException("The NV12 destination is smaller than the frame.", nameof(nv12));
        }

        // The output has no stride: luma rows are width bytes, and each chroma row holds width/2
        // Cb,Cr pairs. A 4x2 frame is 8 luma bytes then 4 chroma bytes.
        var luma = nv12.Slice(0, width * height);
        var chroma = nv12.Slice(width * height, width * (height / 2));
        switch (surface.PixelFormat)
        {
            case VideoPixelFormat.Nv12:
                CopyRows(source, stride, luma, width, height);
                // The source chroma plane begins right after height luma rows of the same stride.
                CopyRows(source.Slice(stride * height), stride, chroma, width, height / 2);
                break;
            case VideoPixelFormat.Yuv420P:
                ConvertI420(source, width, height, stride, luma, chroma);
                break;
            case VideoPixelFormat.Uyvy:
                // Arguments are the byte offsets of Y0, Y1, U and V in each four-byte group; UYVY
                // is U Y0 V Y1.
                ConvertPacked422(source, width, height, stride, luma, chroma, 1, 3, 0, 2);
                break;
            case VideoPixelFormat.Yuy2:
                // YUY2 is Y0 U Y1 V.
                ConvertPacked422(source, width, height, stride, luma, chroma, 0, 2, 1, 3);
                break;
            case VideoPixelFormat.Yvyu:
                // YVYU is Y0 V Y1 U, so the U and V offsets are swapped relative to YUY2.
                ConvertPacked422(source, width, height, stride, luma, chroma, 0, 2, 3, 1);
                break;
            case VideoPixelFormat.Gray8:
                CopyRows(source, stride, luma, width, height);
                // 128 is zero chroma in 8-bit YUV, so the output shows only the gray values.
                chroma.Fill(128);
                break;
            case VideoPixelFormat.Bgra8:
                // Limited-range BGRA is expanded to full swing before the matrix; PlaneColorOf
                // reports full range for the output in both cases.
                ConvertBgra(source, width, height, stride, surface.Color.Range == VideoColorRange.Limited, luma, chroma);
                break;
            case VideoPixelFormat.V210:
                ConvertV210(source, width, height, stride, surface.Color.Range == VideoColorRange.Full, luma, chroma);
                break;
        }
    }

    private static void ConvertV210(
        ReadOnlySpan<byte> source, int width, int height, int stride, bool isFullRange,
        Span<byte> luma, Span<byte> chroma)
    {
        var pairs = width / 2;
        // One rented buffer is split into two luma rows plus top and bottom Cb and Cr rows. The
        // rented array may be larger, so only these slices are used.
        var buffer = ArrayPool<ushort>.Shared.Rent(width * 2 + pairs * 4);
        try
        {
            var topLuma = buffer.AsSpan(0, width);
            var bottomLuma = buffer.AsSpan(width, width);
            var topCb = buffer.AsSpan(width * 2, pairs);
            var topCr = buffer.AsSpan(width * 2 + pairs, pairs);
            var bottomCb = buffer.AsSpan(width * 2 + pairs * 2, pairs);
            var bottomCr = buffer.AsSpan(width * 2 + pairs * 3, pairs);
            // Each row is read at its packed minimum length, not at stride, so padding is never
            // unpacked.
            var rowBytes = (int)V210Layout.MinimumRowBytes(width);
            for (var row = 0; row < height; row += 2)
            {
                V210Layout.UnpackRow(source.Slice(row * stride, rowBytes), width, topLuma, topCb, topCr);
                V210Layout.UnpackRow(source.Slice((row + 1) * stride, rowBytes), width, bottomLuma, bottomCb, bottomCr);
                var topOut = luma.Slice(row * width, width);
                var bottomOut = luma.Slice((row + 1) * width, width);
                for (var x = 0; x < width; x++)
                {
                    topOut[x] = V210Layout.ToEightBit(topLuma[x], isFullRange, false);
                    bottomOut[x] = V210Layout.ToEightBit(bottomLuma[x], isFullRange, false);
                }
                // The vertical chroma pair averages into one 4:2:0 chroma row.
                var chromaRow = chroma.Slice(row / 2 * width, width);
                for (var pair = 0; pair < pairs; pair++)
                {
                    // Averages in the unpacked precision with round-half-up before reducing to
                    // eight bits; 513 and 514 give 514.
                    chromaRow[2 * pair] = V210Layout.ToEightBit((topCb[pair] + bottomCb[pair] + 1) >> 1, isFullRange, true);
                    chromaRow[2 * pair + 1] = V210Layout.ToEightBit((topCr[pair] + bottomCr[pair] + 1) >> 1, isFullRange, true);
                }
            }
        }
        finally
        {
            // Returned in finally so the pooled array goes back even if unpacking throws.
            ArrayPool<ushort>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Copies rows from a strided source into a packed destination of rowBytes per row, dropping
    /// any stride padding.
    /// </summary>
    private static void CopyRows(ReadOnlySpan<byte> source, int stride, Span<byte> destination, int rowBytes, int rows)
    {
        for (var row = 0; row < rows; row++)
        {
            source.Slice(row * stride, rowBytes).CopyTo(destination.Slice(row * rowBytes, rowBytes));
        }
    }

    private static void ConvertI420(
        ReadOnlySpan<byte> source, int width, int height, int stride,
        Span<byte> luma, Span<byte> chroma)
    {
        CopyRows(source, stride, luma, width, height);
        var chromaStride = CpuVideoFrameLayout.Yuv420PChromaStride(stride);
        var uPlane = source.Slice(CpuVideoFrameLayout.Yuv420PUOffset(stride, height));
        var vPlane = source.Slice(CpuVideoFrameLayout.Yuv420PVOffset(stride, height));
        var chromaWidth = width / 2;
        for (var row = 0; row < height / 2; row++)
        {
            var uRow = uPlane.Slice(row * chromaStride, chromaWidth);
            var vRow = vPlane.Slice(row * chromaStride, chromaWidth);
            var chromaRow = chroma.Slice(row * width, width);
            // Interleaves the separate planes: U[x] goes to byte 2x and V[x] to byte 2x+1 of the
            // chroma row.
            for (var x = 0; x < chromaWidth; x++)
            {
                chromaRow[2 * x] = uRow[x];
                chromaRow[2 * x + 1] = vRow[x];
            }
        }
    }

    /// <summary>
    /// Splits a packed 4:2:2 layout whose four-byte group holds its two lumas at
    /// <paramref name="y0"/> and <paramref name="y1"/> and its chroma at <paramref name="u"/>
    /// and <paramref name="v"/>; each vertical chroma pair averages into one row.
    /// </summary>
    private static void ConvertPacked422(
        ReadOnlySpan<byte> source, int width, int height, int stride,
        Span<byte> luma, Span<byte> chroma, int y0, int y1, int u, int v)
    {
        var rowBytes = width * 2;
        // Two source rows per pass, because 4:2:2 has chroma on every row and 4:2:0 keeps one
        // chroma row per two.
        for (var row = 0; row < height; row += 2)
        {
            var top = source.Slice(row * stride, rowBytes);
            var bottom = source.Slice((row + 1) * stride, rowBytes);
            var topLuma = luma.Slice(row * width, width);
            var bottomLuma = luma.Slice((row + 1) * width, width);
            var chromaRow = chroma.Slice(row / 2 * width, width);
            for (var pair = 0; pair < width / 2; pair++)
            {
                // Each four-byte group covers two pixels, so pair p reads bytes 4p to 4p+3.
                var group = pair * 4;
                topLuma[2 * pair] = top[group + y0];
                topLuma[2 * pair + 1] = top[group + y1];
                bottomLuma[2 * pair] = bottom[group + y0];
                bottomLuma[2 * pair + 1] = bottom[group + y1];
                // Rounded vertical average; 100 and 103 give 102.
                chromaRow[2 * pair] = (byte)((top[group + u] + bottom[group + u] + 1) >> 1);
                chromaRow[2 * pair + 1] = (byte)((top[group + v] + bottom[group + v] + 1) >> 1);
            }
        }
    }

    private static void ConvertBgra(
        ReadOnlySpan<byte> source, int width, int height, int stride, bool studioSwing,
        Span<byte> luma, Span<byte> chroma)
    {
        // An empty span means no expansion, and Channel then passes bytes through unchanged.
        ReadOnlySpan<byte> expand = studioSwing ? StudioToFullSwing : ReadOnlySpan<byte>.Empty;
        var rowBytes = width * 4;
        for (var row = 0; row < height; row += 2)
        {
            var top = source.Slice(row * stride, rowBytes);
            var bottom = source.Slice((row + 1) * stride, rowBytes);
            var topLuma = luma.Slice(row * width, width);
            var bottomLuma = luma.Slice((row + 1) * width, width);
            var chromaRow = chroma.Slice(row / 2 * width, width);
            // Each 2x2 block yields four lumas and a single Cb,Cr pair, computed from the block's
            // average colour.
            for (var x = 0; x < width; x += 2)
            {
                // Pixel bytes are B, G, R, A; the alpha byte at +3 is never read.
                var left = x * 4;
                var right = left + 4;
                var topLeftB = Channel(top[left], expand);
                var topLeftG = Channel(top[left + 1], expand);
                var topLeftR = Channel(top[left + 2], expand);
                var topRightB = Channel(top[right], expand);
                var topRightG = Channel(top[right + 1], expand);
                var topRightR = Channel(top[right + 2], expand);
                var bottomLeftB = Channel(bottom[left], expand);
                var bottomLeftG = Channel(bottom[left + 1], expand);
                var bottomLeftR = Channel(bottom[left + 2], expand);
                var bottomRightB = Channel(bottom[right], expand);
                var bottomRightG = Channel(bottom[right + 1], expand);
                var bottomRightR = Channel(bottom[right + 2], expand);
                topLuma[x] = FullRangeLuma(topLeftR, topLeftG, topLeftB);
                topLuma[x + 1] = FullRangeLuma(topRightR, topRightG, topRightB);
                bottomLuma[x] = FullRangeLuma(bottomLeftR, bottomLeftG, bottomLeftB);
                bottomLuma[x + 1] = FullRangeLuma(bottomRightR, bottomRightG, bottomRightB);
                // Rounded mean of four: add 2, then shift by 2. For 10, 11, 11 and 12 the sum is
                // 46, which gives 11.
                var averageR = (topLeftR + topRightR + bottomLeftR + bottomRightR + 2) >> 2;
                var averageG = (topLeftG + topRightG + bottomLeftG + bottomRightG + 2) >> 2;
                var averageB = (topLeftB + topRightB + bottomLeftB + bottomRightB + 2) >> 2;
                chromaRow[x] = FullRangeCb(averageR, averageG, averageB);
                chromaRow[x + 1] = FullRangeCr(averageR, averageG, averageB);
            }
        }
    }

    private static int Channel(byte value, ReadOnlySpan<byte> expand) =>
        expand.IsEmpty ? value : expand[value];

    private static byte ClampByte(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

    /// <summary>255/219 expansion of studio swing, rounded.</summary>
    private static byte[] CreateStudioToFullSwing()
    {
        var table = new byte[256];
        for (var value = 0; value < table.Length; value++)
        {
            // Rounds away from zero: 17 gives 1.16, so 1, and 0 gives about -18.6, which clamps to
            // 0.
            table[value] = ClampByte((int)Math.Round((value - 16) * 255.0 / 219,
                MidpointRounding.AwayFromZero));
        }
        return table;
    }
}
