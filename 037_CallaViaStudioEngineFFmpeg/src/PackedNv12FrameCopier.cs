/*
 * Copies a tightly packed NV12 frame into two separately strided destination planes. The source is
 * a full-resolution Y plane followed by an interleaved UV plane with half as many rows. The
 * pointer overload wraps native plane pointers in spans and forwards to the span overload, which
 * does all validation and copying.
 */
namespace CallaVia.Studio.Engine.FFmpeg;

/// <summary>
/// Copies one contiguous NV12 frame to strided Y and UV planes. This narrow boundary is
/// independent of packet I/O.
/// </summary>
internal static class PackedNv12FrameCopier
{
    internal static unsafe void Copy(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        byte* yDestination,
        int yDestinationStride,
        byte* uvDestination,
        int uvDestinationStride)
    {
        // Overflow in stride times height throws OverflowException instead of building a span of
        // the wrong length. The caller must make sure each pointer addresses at least that many
        // bytes.
        checked
        {
            Copy(
                source,
                width,
                height,
                new Span<byte>(yDestination, yDestinationStride * height),
                yDestinationStride,
                new Span<byte>(uvDestination, uvDestinationStride * (height / 2)),
                uvDestinationStride);
        }
    }

    internal static void Copy(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        Span<byte> yDestination,
        int yDestinationStride,
        Span<byte> uvDestination,
        int uvDestinationStride)
    {
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                $"Packed NV12 dimensions must be positive and even, got {width}x{height}.");
        }

        // A UV row holds width bytes because each U,V pair is shared by two horizontal pixels, so
        // both strides share the same minimum.
        if (yDestinationStride < width || uvDestinationStride < width)
        {
            throw new ArgumentOutOfRangeException(
                nameof(yDestinationStride),
                $"NV12 destination strides must be at least width {width}, got Y={yDestinationStride}, UV={uvDestinationStride}.");
        }

        int ySourceSize = checked(width * height);
        int uvHeight = height / 2;
        // For 1920x1080, Y is 2,073,600 bytes and UV is 1920 x 540 = 1,036,800 bytes, so the
        // source needs 3,110,400 bytes.
        int sourceSize = checked(ySourceSize + width * uvHeight);
        int yDestinationSize = checked(yDestinationStride * height);
        int uvDestinationSize = checked(uvDestinationStride * uvHeight);

        if (source.Length < sourceSize)
        {
            throw new ArgumentException(
                $"Packed NV12 source is too small: {source.Length}, required {sourceSize}.",
                nameof(source));
        }

        if (yDestination.Length < yDestinationSize)
        {
            throw new ArgumentException(
                $"Y destination is too small: {yDestination.Length}, required {yDestinationSize}.",
                nameof(yDestination));
        }

        if (uvDestination.Length < uvDestinationSize)
        {
            throw new ArgumentException(
                $"UV destination is too small: {uvDestination.Length}, required {uvDestinationSize}.",
                nameof(uvDestination));
        }

        // When both strides equal width, the destination layout matches the source, so each plane
        // is one block copy.
        if (yDestinationStride == width && uvDestinationStride == width)
        {
            source[..ySourceSize].CopyTo(yDestination);
            source.Slice(ySourceSize, width * uvHeight).CopyTo(uvDestination);
            return;
        }

        // Otherwise rows are copied one at a time, and the bytes between width and the stride are
        // left untouched.
        for (int y = 0; y < height; y++)
        {
            source.Slice(y * width, width).CopyTo(
                yDestination.Slice(y * yDestinationStride, width));
        }

        int uvSourceStart = ySourceSize;
        for (int y = 0; y < uvHeight; y++)
        {
            source.Slice(uvSourceStart + y * width, width).CopyTo(
                uvDestination.Slice(y * uvDestinationStride, width));
        }
    }
}
