/*
 * Recompresses PNG bytes without changing their pixels. Optimize accepts only a well-formed PNG of
 * at most 8 bits per channel whose chunks are IHDR, IDAT, all-8 sBIT and IEND. It decodes that PNG
 * to unpremultiplied RGBA and re-encodes it through Encode, keeping the result only when it is
 * smaller. When allowed, an opaque image of at least 128 KiB may become a JPEG instead. Rejected
 * or unprofitable inputs return the source array itself, while cancellation and encoder failure
 * throw.
 */
using System.Buffers.Binary;

using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class LosslessPngCompression
{
    /// <summary>
    /// Encodes with every PNG row filter and zlib level 9; the caller owns and disposes the
    /// returned SKData.
    /// </summary>
    internal static SKData Encode(SKBitmap bitmap)
    {
        using var pixmap = bitmap.PeekPixels();
        return pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 9))
            ?? throw new IOException("PNG encoding failed.");
    }

    internal static byte[] Optimize(byte[] source, CancellationToken cancellationToken, bool allowJpeg = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // 33 bytes covers the 8-byte signature plus an IHDR chunk, which is 13 data bytes and 12
        // bytes of length, type and CRC.
        if (source.Length < 33 || BinaryPrimitives.ReadUInt64BigEndian(source) != 0x89504E470D0A1A0A)
            return source;
        // Byte 24 is the IHDR bit depth; deeper images are kept because decoding to Rgba8888 would
        // lose precision.
        if (source[24] > 8)
            return source;

        var offset = 8;
        var ended = false;
        var hasImageData = false;
        while (offset <= source.Length - 12)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var length = BinaryPrimitives.ReadUInt32BigEndian(source.AsSpan(offset, 4));
            // The chunk's data and its 4-byte CRC must fit in the remaining bytes; the CRCs
            // themselves are not checked.
            if ((ulong)length > (uint)(source.Length - offset - 12))
                return source;
            var chunk = source.AsSpan(offset + 4, 4);
            if (!hasImageData && chunk.SequenceEqual("IDAT"u8))
            {
                hasImageData = true;
                // A first IDAT that starts with a zlib header whose level bits mark maximum
                // compression is returned as is, unless JPEG output is allowed.
                if (!allowJpeg && length >= 2 && source[offset + 8] == 0x78 && (source[offset + 9] & 0xC0) == 0xC0)
                    return source;
            }
            if (chunk.SequenceEqual("sBIT"u8) && !(length is >= 1 and <= 4 &&
                source.AsSpan(offset + 8, checked((int)length)).IndexOfAnyExcept((byte)8) < 0))
                return source;
            // Any other chunk, such as PLTE, tRNS or text, returns the input unchanged, so
            // re-encoding from decoded pixels cannot lose what such chunks carry.
            if (!chunk.SequenceEqual("IHDR"u8) && !chunk.SequenceEqual("IDAT"u8) && !chunk.SequenceEqual("sBIT"u8) &&
                !chunk.SequenceEqual("IEND"u8))
                return source;
            offset += (int)length + 12;
            if (chunk.SequenceEqual("IEND"u8))
            {
                ended = true;
                break;
            }
        }
        // A missing IEND, or any bytes after it, also rejects the input.
        if (!ended || offset != source.Length)
            return source;

        using var stream = new SKMemoryStream(source);
        using var codec = SKCodec.Create(stream);
        // Caps the image at 16,777,216 pixels, which is 64 MiB once decoded to RGBA.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
            (long)codec.Info.Width * codec.Info.Height > 16777216)
            return source;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        if (codec.GetPixels(info, bitmap.GetPixels()) != SKCodecResult.Success)
            return source;
        cancellationToken.ThrowIfCancellationRequested();
        using var optimized = Encode(bitmap);
        cancellationToken.ThrowIfCancellationRequested();
        // Alpha-free images may shrink as JPEG; it is kept only when smaller than both the source and the PNG.
        if (allowJpeg && source.Length >= 128 * 1024)
        {
            var alphaFree = true;
            var pixels = bitmap.GetPixelSpan();
            for (var y = 0; alphaFree && y < bitmap.Height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var x = 0; alphaFree && x < bitmap.Width; x++)
                    alphaFree = pixels[y * bitmap.RowBytes + x * 4 + 3] == 255;
            }
            if (alphaFree)
            {
                using var pixmap = bitmap.PeekPixels();
                using var opaque = pixmap.WithAlphaType(SKAlphaType.Opaque);
                using var jpeg = opaque.Encode(SKEncodedImageFormat.Jpeg, 95)
                    ?? throw new IOException("JPEG encoding failed.");
                cancellationToken.ThrowIfCancellationRequested();
                if (jpeg.Size < Math.Min(source.Length, optimized.Size))
                    return jpeg.ToArray();
            }
        }
        return optimized.Size < source.Length ? optimized.ToArray() : source;
    }
}
