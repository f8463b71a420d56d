/*
 * Reads little-endian v210 rows in 16-byte groups of four 32-bit words, each word packing three
 * 10-bit components. Each group yields six luma values and three Cb/Cr pairs. `ToEightBit` then
 * scales single components for 8-bit output.
 */
using System.Buffers.Binary;
using System.Numerics;
namespace CallaVia.Studio.Core.Media;

/// <summary>Unpacks Apple's v210 rows into 10-bit luma and half-width Cb/Cr.</summary>
public static class V210Layout
{
    /// <summary>Six pixels and sixteen bytes in every group.</summary>
    public const int PixelsPerGroup = 6;
    public const int BytesPerGroup = 16;

    /// <summary>
    /// Rounds up to whole groups. A width of 1920 gives 1925 / 6 = 320 groups, or 5120 bytes, and a
    /// width of 4 gives one group of 16 bytes.
    /// </summary>
    public static long MinimumRowBytes(int width) => (width + 5L) / PixelsPerGroup * BytesPerGroup;

    public static void UnpackRow(ReadOnlySpan<byte> row, int width,
        Span<ushort> luma, Span<ushort> cb, Span<ushort> cr)
    {
        // The width must be even because each chroma sample covers two luma pixels.
        if (width <= 0 || (width & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(width), width, "v210 rows hold whole pixel pairs.");
        if (row.Length < MinimumRowBytes(width))
            throw new ArgumentException($"A v210 row of {width} pixels needs {MinimumRowBytes(width)} bytes, got {row.Length}.", nameof(row));
        if (luma.Length < width || cb.Length < width / 2 || cr.Length < width / 2)
            throw new ArgumentException("The destination rows are shorter than the frame row.", nameof(luma));

        int chroma = width / 2, source = 0, target = 0, pair = 0;
        // Every iteration reads a full group even when the width is not a multiple of six. The
        // rounded-up minimum keeps those slices in range, and `Put` drops the extra values.
        while (target < width)
        {
            uint word0 = BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(source, 4));
            uint word1 = BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(source + 4, 4));
            uint word2 = BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(source + 8, 4));
            uint word3 = BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(source + 12, 4));

            // Luma sits in the middle component of words 0 and 2 and in the outer components of
            // words 1 and 3.
            Put(luma, target, width, Component(word0, 1)); Put(luma, target + 1, width, Component(word1, 0));
            Put(luma, target + 2, width, Component(word1, 2)); Put(luma, target + 3, width, Component(word2, 1));
            Put(luma, target + 4, width, Component(word3, 0)); Put(luma, target + 5, width, Component(word3, 2));

            // Chroma fills the remaining six components, alternating Cb and Cr.
            Put(cb, pair, chroma, Component(word0, 0)); Put(cr, pair, chroma, Component(word0, 2));
            Put(cb, pair + 1, chroma, Component(word1, 1)); Put(cr, pair + 1, chroma, Component(word2, 0));
            Put(cb, pair + 2, chroma, Component(word2, 2)); Put(cr, pair + 2, chroma, Component(word3, 1));

            source += BytesPerGroup; target += PixelsPerGroup; pair += 3;
        }
    }

    /// <summary>Rounds one 10-bit component to BT.709 8-bit video range or full range.</summary>
    public static byte ToEightBit(int code, bool isFullRange, bool isChroma)
    {
        // Video range divides with rounding: 940 gives 235 and 64 gives 16. Full range rescales:
        // luma 1023 gives 255, and chroma 512 gives 128.
        int final = isFullRange
            ? isChroma ? (int)MathF.Round((code - 512) * 255f / 1023f + 128) : (int)MathF.Round(code * 255f / 1023f)
            : (code + 2) / 4;
        return (byte)Math.Clamp(final, 0, 255);
    }
    /// <summary>
    /// Index 0 is bits 0–9, index 1 is bits 10–19, and index 2 is bits 20–29. The top two bits are
    /// ignored.
    /// </summary>
    private static ushort Component(uint word, int index) => (ushort)((word >> (10 * index)) & 0x3FF);
    /// <summary>
    /// Writes past `count` are discarded. With a width of 4, the final Cb/Cr pair at index 2 is
    /// skipped.
    /// </summary>
    private static void Put(Span<ushort> destination, int index, int count, ushort value)
    { if (index < count) destination[index] = value; }
}
