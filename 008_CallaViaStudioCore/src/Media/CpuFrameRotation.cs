using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Turns a CPU frame under <see cref="VideoRotations"/>' contract: dimensions swap for
/// the quarter turns, and the kernels gather the destination tile by tile.
/// </summary>
public static class CpuFrameRotation
{
    /// <summary>The gather tile edge, in samples.</summary>
    private const int Tile = 32;

    /// <summary>
    /// Turns an NV12 frame into <paramref name="destination"/>, which must hold
    /// <see cref="CpuVideoFrameConverter.Nv12Bytes"/><c>(rotated size)</c> bytes. The
    /// interleaved chroma plane turns as whole samples (a U and a V apiece) at half the
    /// luma size.
    /// </summary>
    public static void RotateNv12(ReadOnlySpan<byte> source, int width, int height, int stride,
        VideoRotation rotation, Span<byte> destination)
    {
        ValidateRotation(rotation);
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"NV12 needs a positive even size, got {width}x{height}.");
        }
        if (stride < width)
        {
            throw new ArgumentOutOfRangeException(nameof(stride), $"NV12 stride {stride} is below the width {width}.");
        }
        // The last of the 1.5 x height rows needs only width bytes, not a full stride; for 4x4 at
        // stride 8 that is (4 + 2 - 1) * 8 + 4 = 44.
        var neededSource = (height + height / 2L - 1L) * stride + width;
        if (source.Length < neededSource)
        {
            throw new ArgumentException($"NV12 {width}x{height} at stride {stride} needs {neededSource} bytes, got {source.Length}.", nameof(source));
        }

        // Quarter turns swap width and height; the half turn and no turn keep them.
        var (outWidth, outHeight) = VideoRotations.VisibleSize(rotation, width, height);
        var lumaBytes = outWidth * outHeight;
        var neededDestination = CpuVideoFrameConverter.Nv12Bytes(outWidth, outHeight);
        if (destination.Length < neededDestination)
        {
            throw new ArgumentException($"Turned NV12 {outWidth}x{outHeight} needs {neededDestination} bytes, got {destination.Length}.", nameof(destination));
        }

        RotateSamples<byte>(source, width, height, stride, rotation,
            destination.Slice(0, lumaBytes));
        // Chroma starts after height full-stride luma rows and is read as ushort pairs, so a U and
        // its V move together; its row stride stays the byte stride.
        RotateSamples<ushort>(source.Slice(stride * height),
            width / 2, height / 2, stride, rotation,
            MemoryMarshal.Cast<byte, ushort>(destination.Slice(lumaBytes, neededDestination - lumaBytes)));
    }

    /// <summary>
    /// Turns a BGRA frame into <paramref name="destination"/>, one 32-bit pixel per sample.
    /// </summary>
    public static void RotateBgra(ReadOnlySpan<byte> source, int width, int height, int stride,
        VideoRotation rotation, Span<byte> destination)
    {
        ValidateRotation(rotation);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"BGRA needs a positive size, got {width}x{height}.");
        }
        // Widened to long so width * 4 cannot overflow before the comparison.
        if (stride < (long)width * 4)
        {
            throw new ArgumentOutOfRangeException(nameof(stride), $"BGRA stride {stride} is below {width} pixels.");
        }
        // Only the last row may stop short of a full stride.
        var neededSource = (long)(height - 1) * stride + (long)width * 4;
        if (source.Length < neededSource)
        {
            throw new ArgumentException($"BGRA {width}x{height} at stride {stride} needs {neededSource} bytes, got {source.Length}.", nameof(source));
        }
        var neededDestination = (long)width * 4 * height;
        if (destination.Length < neededDestination)
        {
            throw new ArgumentException($"Turned BGRA needs {neededDestination} bytes, got {destination.Length}.", nameof(destination));
        }
        RotateSamples<uint>(source, width, height, stride, rotation,
            MemoryMarshal.Cast<byte, uint>(destination.Slice(0, (int)neededDestination)));
    }

    /// <summary>
    /// The tile gather shared by both kernels: <paramref name="destination"/> receives the
    /// source rotated, one whole sample per slot.
    /// </summary>
    private static void RotateSamples<T>(
        ReadOnlySpan<byte> source, int width, int height, int stride,
        VideoRotation rotation, Span<T> destination)
        where T : unmanaged
    {
        // Source offsets are counted in bytes while destination indices count samples, so every
        // source offset scales by this size.
        var sampleBytes = Unsafe.SizeOf<T>();
        ref var sourceSample = ref MemoryMarshal.GetReference(source);
        var (outWidth, outHeight) = VideoRotations.VisibleSize(rotation, width, height);

        // These two turns keep the output size, so rows map one to one.
        if (rotation is VideoRotation.None or VideoRotation.Rotate180)
        {
            // No swap: each destination row comes from one source row, copied straight
            // for no turn and read backwards from the opposite row for the half turn.
            for (var destY = 0; destY < outHeight; destY++)
            {
                var row = destination.Slice(destY * outWidth, outWidth);
                if (rotation == VideoRotation.None)
                {
                    // Only width samples are copied per row; any stride padding is skipped.
                    MemoryMarshal.Cast<byte, T>(source.Slice(destY * stride, width * sampleBytes))
                        .CopyTo(row);
                }
                else
                {
                    var sourceRowStart = (height - 1 - destY) * stride;
                    for (var destX = 0; destX < outWidth; destX++)
                    {
                        row[destX] = Unsafe.ReadUnaligned<T>(
                            ref Unsafe.Add(ref sourceSample, sourceRowStart + (width - 1 - destX) * sampleBytes));
                    }
                }
            }
            return;
        }

        // A quarter turn gathers the destination in Tile x Tile blocks, so the source
        // reads of one block stay within Tile rows.
        for (var rowStart = 0; rowStart < outHeight; rowStart += Tile)
        {
            // Tile bounds are clamped at the edges, so sizes that are not multiples of Tile still
            // fill completely.
            for (var colStart = 0; colStart < outWidth; colStart += Tile)
            {
                var rowEnd = Math.Min(rowStart + Tile, outHeight);
                var colEnd = Math.Min(colStart + Tile, outWidth);
                for (var destY = rowStart; destY < rowEnd; destY++)
                {
                    var row = destination.Slice(destY * outWidth, outWidth);
                    // Ccw90: output(x, y) = source(width - 1 - y, x); output row y holds
                    // source column width - 1 - y, read from the top row down.
                    if (rotation == VideoRotation.Ccw90)
                    {
                        for (var destX = colStart; destX < colEnd; destX++)
                        {
                            row[destX] = Unsafe.ReadUnaligned<T>(
                                ref Unsafe.Add(ref sourceSample, destX * stride + (width - 1 - destY) * sampleBytes));
                        }
                        continue;
                    }
                    // Cw90: output(x, y) = source(y, height - 1 - x); output row y holds
                    // source column y, read from the bottom row up.
                    for (var destX = colStart; destX < colEnd; destX++)
                    {
                        row[destX] = Unsafe.ReadUnaligned<T>(
                            ref Unsafe.Add(ref sourceSample, (height - 1 - destX) * stride + destY * sampleBytes));
                    }
                }
            }
        }
    }

    private static void ValidateRotation(VideoRotation rotation)
    {
        // Relies on the enum ordering with Ccw90 as its last valid member; anything above it is
        // rejected.
        if (rotation > VideoRotation.Ccw90)
        {
            throw new ArgumentOutOfRangeException(nameof(rotation), rotation, "Rotation must be a quarter turn.");
        }
    }
}
