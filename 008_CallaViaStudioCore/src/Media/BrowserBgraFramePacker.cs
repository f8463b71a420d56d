/*
 * Packs a possibly padded 4-byte-per-pixel frame into a tight BGRA buffer. It swaps red and blue
 * when the source is RGBA. All size, overflow and aliasing checks run before any byte is written,
 * so a failed call leaves the destination untouched.
 */
namespace CallaVia.Studio.Core.Media;

public static class BrowserBgraFramePacker
{
    public static void CopyToBgra(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        int sourceStride,
        bool sourceIsRgba,
        Span<byte> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // checked makes a width too large for a row size throw OverflowException instead of
        // wrapping to a small value.
        int rowBytes = checked(width * 4);
        if (sourceStride < rowBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceStride), "Source stride must contain a complete pixel row.");
        }

        // The last source row needs no trailing padding. For example, width 2, height 3 and stride
        // 12 give rowBytes 8 and a requirement of 2*12+8 = 32 bytes.
        int sourceRequired = checked(((height - 1) * sourceStride) + rowBytes);
        int destinationRequired = checked(rowBytes * height);
        if (source.Length < sourceRequired)
        {
            throw new ArgumentException("Source does not contain every pixel row.", nameof(source));
        }

        if (destination.Length < destinationRequired)
        {
            throw new ArgumentException("Destination is smaller than the packed BGRA frame.", nameof(destination));
        }

        // Overlapping spans are refused because rows are read while earlier output is being
        // written, so an aliased copy would read bytes already changed.
        if (source.Overlaps(destination))
        {
            throw new ArgumentException("Source and destination must not overlap.", nameof(destination));
        }

        // BGRA with no row padding is already in the packed form, so a single bulk copy replaces
        // the per-row loop.
        if (!sourceIsRgba && sourceStride == rowBytes)
        {
            source[..destinationRequired].CopyTo(destination);
            return;
        }

        for (int y = 0; y < height; y++)
        {
            var row = source.Slice(y * sourceStride, rowBytes);
            var output = destination.Slice(y * rowBytes, rowBytes);
            if (!sourceIsRgba)
            {
                row.CopyTo(output);
                continue;
            }

            // Bytes 0 and 2 of each pixel trade places, turning R,G,B,A into B,G,R,A; green and
            // alpha stay where they are.
            for (int x = 0; x < rowBytes; x += 4)
            {
                output[x] = row[x + 2];
                output[x + 1] = row[x + 1];
                output[x + 2] = row[x];
                output[x + 3] = row[x + 3];
            }
        }
    }
}
