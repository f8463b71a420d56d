/*
 * Decides whether a path points to an animated image by its extension and, for PNG and WebP, by
 * reading only container header bytes. A .gif or .apng extension alone answers yes without opening
 * the file. A .webp file must show the extended header layout with the animation flag set. A .png
 * file is scanned chunk by chunk for an animation control chunk that appears before image data.
 * I/O and access errors end in false, and WebP ones are logged as warnings.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace CallaVia.Studio.Services;

/// <summary>
/// Cheap container-level detection for image containers whose extensions can be
/// static or animated. This deliberately avoids whole-frame decoding.
/// </summary>
internal static class AnimatedImageFormatDetector
{
    private static ReadOnlySpan<byte> PngSignature =>
        [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool IsAnimatedImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Any GIF counts as animated without reading the file, including single-frame ones.
        if (Path.GetExtension(path)
            .Equals(".gif", StringComparison.OrdinalIgnoreCase))
            return true;

        return IsApng(path) || IsAnimatedWebp(path);
    }

    public static bool IsAnimatedWebp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.GetExtension(path)
            .Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
            return false;

        try
        {
            // Opened with read, write and delete sharing so the check can run while other handles
            // hold the file.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Twenty-one bytes reach the flags byte at offset 20, just after the VP8X chunk size;
            // a shorter file is reported as not animated.
            Span<byte> span = stackalloc byte[21];
            if (stream.ReadAtLeast(span, span.Length, throwOnEndOfStream: false) != span.Length)
                return false;

            // RIFF at offset 0, WEBP at 8 and VP8X at 12 form the extended WebP layout, and the
            // 0x02 bit of its flags byte marks animation in that format.
            return span[..4].SequenceEqual("RIFF"u8) &&
                   span[8..12].SequenceEqual("WEBP"u8) &&
                   span[12..16].SequenceEqual("VP8X"u8) &&
                   (span[20] & 0x02) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "AnimatedImageFormatDetector",
                $"WebP detection failed: {ex.Message}");
            return false;
        }
    }

    public static bool IsApng(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var extension = Path.GetExtension(path);
        if (extension.Equals(".apng", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
            return false;

        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            Span<byte> signature = stackalloc byte[8];
            if (stream.Read(signature) != signature.Length ||
                !signature.SequenceEqual(PngSignature))
                return false;

            Span<byte> chunkHeader = stackalloc byte[8];
            // Each chunk takes at least 12 bytes: a 4-byte big-endian length, a 4-byte type and a
            // 4-byte CRC after the data; fewer remaining bytes end the scan as static.
            while (stream.Length - stream.Position >= 12)
            {
                stream.ReadExactly(chunkHeader);
                var length = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader[..4]);
                var remaining = stream.Length - stream.Position;
                // A length whose data plus CRC would run past the end of the file is treated as a
                // corrupt chunk and reported as static.
                if (length > remaining - 4)
                    return false;

                var type = chunkHeader[4..8];
                // The animation control chunk counts only with an 8-byte payload; any other length
                // is reported as static.
                if (type.SequenceEqual("acTL"u8))
                    return length == 8;

                // APNG animation control precedes image data. Stop before either
                // base-image data or end-of-image chunks.
                if (type.SequenceEqual("IDAT"u8) || type.SequenceEqual("IEND"u8))
                    return false;

                // Skips the data and the CRC to reach the next chunk header; a 13-byte chunk
                // advances the stream 17 bytes.
                stream.Seek(length + 4L, SeekOrigin.Current);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Invalid PNG bytes are represented as a valid static image fallback.
        }

        return false;
    }
}
