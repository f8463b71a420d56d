/*
 * Admits an uploaded still image: it checks the raw length and the PNG or JPEG container
 * structure, then sniffs and decodes the image with SkiaSharp under fixed size budgets, and
 * returns the bytes with their SHA-256 hex digest, MIME type, extension and dimensions. PNGs
 * already in top-left orientation keep their original bytes. Every JPEG, and every PNG with
 * another orientation, is redrawn upright and re-encoded as PNG through a stream that caps the
 * output size. Cancellation is checked between each costly stage.
 */
using System;
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using SkiaSharp;

namespace CallaVia.Studio.Services.Mcp.Assets;

/// <summary>
/// Limits applied by Admit and its helpers: raw input bytes, longest side, pixel count, the
/// 4-byte-per-pixel decode buffer, and the combined source and rotated buffers used during
/// orientation.
/// </summary>
internal sealed record McpAssetAdmissionPolicy(int MaximumEncodedBytes, int MaximumSide, long MaximumPixels,
    long MaximumDecodedBytes, long MaximumOrientationPixelBufferBytes);

/// <summary>
/// Sha256 is the uppercase hex digest of Bytes, which are either the original PNG or the re-encoded
/// PNG, so MimeType and Extension always describe Bytes.
/// </summary>
internal sealed record McpAdmittedAsset(string Sha256, string MimeType, string Extension, int Width, int Height, ImmutableArray<byte> Bytes);

internal static class McpAssetAdmission
{
    /// <summary>
    /// 8,388,608 pixels at 4 bytes each is exactly the 32 MiB decode budget, and at 8 bytes (source
    /// plus rotated copy) exactly the 64 MiB orientation budget; a 4096 by 2048 image passes all
    /// three.
    /// </summary>
    public static McpAssetAdmissionPolicy Policy { get; } = new(8 * 1024 * 1024, 4096, 8_388_608L, 32 * 1024 * 1024L, 64 * 1024 * 1024L);

    public static McpAdmittedAsset Admit(ReadOnlyMemory<byte> encoded, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Empty input is rejected before any copy or decode.
        if (encoded.Length == 0 || encoded.Length > Policy.MaximumEncodedBytes)
            throw new InvalidDataException("Encoded asset must contain 1..8388608 bytes.");
        var bytes = encoded.ToArray();
        // Structural checks run before SkiaSharp sees the data, so animated, truncated or
        // trailing-data files fail early.
        ValidateContainer(bytes, cancellationToken);
        using var stream = new MemoryStream(bytes, false);
        using var codec = SKCodec.Create(stream) ?? throw new InvalidDataException("Invalid image header.");
        var format = codec.EncodedFormat;
        // The format comes from the codec's sniffing, not from any caller-supplied type.
        if (format is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg))
            throw new InvalidDataException("Only sniffed PNG and JPEG still images are supported.");
        if (codec.FrameCount > 1 || codec.RepetitionCount != 0) throw new InvalidDataException("Animated or multiple-frame assets are not supported.");
        var width = codec.Info.Width; var height = codec.Info.Height; var pixels = (long)width * height;
        // Width and height are multiplied as long so that 4096 by 4096 cannot overflow before the
        // pixel limit (16,777,216 > 8,388,608) rejects it.
        if (width <= 0 || height <= 0 || width > Policy.MaximumSide || height > Policy.MaximumSide || pixels > Policy.MaximumPixels || pixels * 4 > Policy.MaximumDecodedBytes)
            throw new InvalidDataException("Image dimensions exceed the 4096-side, 8388608-pixel or 32 MiB decoded-buffer budget.");
        var origin = codec.EncodedOrigin;
        // Values 1 to 8 are the eight EXIF orientations that NormalizeOrientation maps.
        if ((int)origin is < 1 or > 8) throw new InvalidDataException("Unsupported encoded image orientation.");
        cancellationToken.ThrowIfCancellationRequested();
        using var space = SKColorSpace.CreateSrgb();
        // Decoding into premultiplied RGBA in sRGB fixes the buffer at 4 bytes per pixel, which
        // matches the earlier budget check.
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul, space);
        using var unoriented = new SKBitmap(info);
        if (unoriented.GetPixels() == IntPtr.Zero) throw new InvalidOperationException("Unable to allocate the bounded image decode buffer.");
        // The full decode runs even when the original PNG bytes are returned, so an image that
        // cannot be decoded completely is never admitted.
        var result = codec.GetPixels(info, unoriented.GetPixels(), new SKCodecOptions(0));
        cancellationToken.ThrowIfCancellationRequested();
        if (result != SKCodecResult.Success) throw new InvalidDataException($"Image could not be fully decoded: {result}.");
        var mime = codec.EncodedFormat == SKEncodedImageFormat.Png ? "image/png" : "image/jpeg";
        var extension = codec.EncodedFormat == SKEncodedImageFormat.Png ? ".png" : ".jpg";
        // JPEG output is always re-encoded as PNG, which drops its EXIF orientation and metadata,
        // and width and height are replaced with the upright dimensions.
        if (codec.EncodedFormat == SKEncodedImageFormat.Jpeg || origin != SKEncodedOrigin.TopLeft)
        {
            bytes = NormalizeOrientation(unoriented, origin, cancellationToken, out width, out height);
            mime = "image/png"; extension = ".png";
        }
        cancellationToken.ThrowIfCancellationRequested();
        // AsImmutableArray wraps the array without copying, which relies on bytes not being
        // touched after this point.
        return new(Convert.ToHexString(SHA256.HashData(bytes)), mime, extension, width, height, ImmutableCollectionsMarshal.AsImmutableArray(bytes));
    }

    /// <summary>
    /// Produces PNG bytes of the upright image and reports its dimensions; the four transposing
    /// orientations swap width and height.
    /// </summary>
    private static byte[] NormalizeOrientation(SKBitmap source, SKEncodedOrigin origin, CancellationToken cancellationToken, out int width, out int height)
    {
        var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        width = swap ? source.Height : source.Width;
        height = swap ? source.Width : source.Height;
        // A top-left JPEG only needs re-encoding, so no second buffer is allocated.
        if (origin == SKEncodedOrigin.TopLeft) return EncodePng(source, cancellationToken);
        // The source and the transformed bitmap each use 4 bytes per pixel, hence the factor of 8.
        if ((long)source.Width * source.Height * 8 > Policy.MaximumOrientationPixelBufferBytes)
            throw new InvalidDataException("Orientation normalization exceeds the 64 MiB pixel-buffer budget.");
        using var transformed = new SKBitmap(new SKImageInfo(width, height, source.ColorType, source.AlphaType, source.ColorSpace));
        if (transformed.GetPixels() == IntPtr.Zero) throw new InvalidOperationException("Unable to allocate the bounded orientation buffer.");
        // Each matrix maps a source point to x' = sx*x + kx*y + tx, y' = ky*x + sy*y + ty. For
        // RightTop on a 4-wide, 2-high source, the corner (0,0) goes to (2,0), the right edge of
        // the 2-wide output, which is a clockwise quarter turn.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => Matrix(-1, 0, source.Width, 0, 1, 0),
            SKEncodedOrigin.BottomRight => Matrix(-1, 0, source.Width, 0, -1, source.Height),
            SKEncodedOrigin.BottomLeft => Matrix(1, 0, 0, 0, -1, source.Height),
            SKEncodedOrigin.LeftTop => Matrix(0, 1, 0, 1, 0, 0),
            SKEncodedOrigin.RightTop => Matrix(0, -1, source.Height, 1, 0, 0),
            SKEncodedOrigin.RightBottom => Matrix(0, -1, source.Height, -1, 0, source.Width),
            SKEncodedOrigin.LeftBottom => Matrix(0, 1, 0, -1, 0, source.Width),
            _ => throw new InvalidDataException("Unsupported orientation normalization.")
        };
        // The canvas is disposed before encoding so that drawing into transformed is complete.
        using (var canvas = new SKCanvas(transformed)) { canvas.SetMatrix(in matrix); canvas.DrawBitmap(source, 0, 0); }
        cancellationToken.ThrowIfCancellationRequested();
        return EncodePng(transformed, cancellationToken);
    }

    /// <summary>
    /// Cancellation is checked before the stored stream error, and that error before the generic
    /// failure, so a budget breach surfaces as its own exception rather than the generic one.
    /// </summary>
    private static byte[] EncodePng(SKBitmap bitmap, CancellationToken cancellationToken)
    {
        using var buffer = new BoundedPngStream(Policy.MaximumEncodedBytes, cancellationToken);
        var encoded = bitmap.Encode(buffer, SKEncodedImageFormat.Png, 100);
        cancellationToken.ThrowIfCancellationRequested();
        buffer.ThrowIfFailed();
        if (!encoded) throw new InvalidDataException("Normalized PNG could not be encoded within the 8 MiB budget.");
        return buffer.ToArray();
    }

    /// <summary>
    /// A SkiaSharp write stream that buffers into memory, fails once the byte cap would be
    /// exceeded, and keeps the first error so EncodePng can rethrow it.
    /// </summary>
    private sealed class BoundedPngStream : SKAbstractManagedWStream
    {
        private readonly MemoryStream _stream = new();
        private readonly int _maximum;
        private readonly CancellationToken _cancellationToken;
        private Exception? _error;

        public BoundedPngStream(int maximum, CancellationToken cancellationToken)
        {
            _maximum = maximum;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Returning false makes Skia abandon the encode; after the first error or a cancellation,
        /// every later write fails too.
        /// </summary>
        protected override bool OnWrite(IntPtr buffer, IntPtr size)
        {
            if (_error is not null || _cancellationToken.IsCancellationRequested) return false;
            var length = size.ToInt64();
            // The check is made before copying, so the buffer never grows past the cap, even
            // partly.
            if (length < 0 || length > _maximum - _stream.Length)
            {
                _error = new InvalidDataException("Normalized PNG exceeds the 8 MiB encoded budget.");
                return false;
            }
            byte[]? rented = null;
            try
            {
                // Native data is copied through a pooled chunk of at most 64 KiB instead of one
                // array as large as the write.
                rented = System.Buffers.ArrayPool<byte>.Shared.Rent((int)Math.Min(length, 64 * 1024));
                long offset = 0;
                while (offset < length)
                {
                    if (_cancellationToken.IsCancellationRequested) return false;
                    var count = (int)Math.Min(length - offset, rented.Length);
                    Marshal.Copy(buffer + (int)offset, rented, 0, count);
                    _stream.Write(rented, 0, count);
                    offset += count;
                }
                return true;
            }
            catch (Exception ex) { _error = ex; return false; }
            finally { if (rented is not null) System.Buffers.ArrayPool<byte>.Shared.Return(rented); }
        }

        protected override void OnFlush() { }
        /// <summary>
        /// Reports the byte count to Skia; checked turns an impossible overflow into an exception.
        /// </summary>
        protected override IntPtr OnBytesWritten() => checked((IntPtr)_stream.Length);
        public byte[] ToArray() => _stream.ToArray();
        /// <summary>
        /// ExceptionDispatchInfo rethrows the saved exception with its original stack trace.
        /// </summary>
        public void ThrowIfFailed() { if (_error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw(); }
        protected override void DisposeManaged() { _stream.Dispose(); base.DisposeManaged(); }
    }

    /// <summary>
    /// Persp2 = 1 with zero perspective terms gives an affine matrix.
    /// </summary>
    private static SKMatrix Matrix(float sx, float kx, float tx, float ky, float sy, float ty) => new()
    { ScaleX = sx, SkewX = kx, TransX = tx, SkewY = ky, ScaleY = sy, TransY = ty, Persp2 = 1 };

    /// <summary>
    /// Checks container structure only; pixels are validated later by the decoder.
    /// </summary>
    private static void ValidateContainer(ReadOnlySpan<byte> bytes, CancellationToken cancellationToken)
    {
        // PNG branch: walks chunks from just after the 8-byte signature.
        if (bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            var offset = 8;
            while (offset < bytes.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each chunk needs 12 bytes besides its payload: length, type and CRC.
                if (bytes.Length - offset < 12) throw new InvalidDataException("Truncated PNG chunk.");
                var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4));
                // Comparing against the remaining bytes also keeps the later int cast and addition
                // in range.
                if (length > (ulong)(bytes.Length - offset - 12)) throw new InvalidDataException("Truncated PNG payload.");
                var type = bytes.Slice(offset + 4, 4);
                if (offset == 8 && !type.SequenceEqual("IHDR"u8)) throw new InvalidDataException("Invalid PNG header chunk.");
                if (type.SequenceEqual("acTL"u8) || type.SequenceEqual("fcTL"u8) || type.SequenceEqual("fdAT"u8))
                    throw new InvalidDataException("Animated PNG assets are not supported.");
                // The first chunk must be a 13-byte IHDR.
                if (offset == 8 && length != 13) throw new InvalidDataException("Invalid PNG header chunk.");
                offset = checked((int)length + offset + 12);
                if (type.SequenceEqual("IEND"u8))
                {
                    // IEND must be empty and end the file exactly, so any trailing byte is
                    // rejected.
                    if (length != 0 || offset != bytes.Length) throw new InvalidDataException("PNG has an invalid terminator or trailing data.");
                    return;
                }
            }
            throw new InvalidDataException("PNG terminator is missing.");
        }
        // JPEG branch: the file must start with the start-of-image marker and end with
        // end-of-image, or it is not a complete JPEG.
        if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8 || bytes[^2] != 0xff || bytes[^1] != 0xd9)
            throw new InvalidDataException("Only complete PNG and JPEG containers are supported.");
        var position = 2;
        var scanning = false;
        var complete = false;
        while (position < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Inside entropy-coded scan data, the next 0xff is searched for, since markers are the
            // only structure there.
            if (scanning)
            {
                var marker = bytes[position..].IndexOf((byte)0xff);
                if (marker < 0) throw new InvalidDataException("JPEG scan terminator is missing.");
                position += marker;
            }
            if (bytes[position++] != 0xff) throw new InvalidDataException("Invalid JPEG marker.");
            while (position < bytes.Length && bytes[position] == 0xff) position++;
            if (position >= bytes.Length) throw new InvalidDataException("Truncated JPEG marker.");
            var markerCode = bytes[position++];
            // 0xff00 is a stuffed data byte and D0 to D7 are restart markers, so both keep the
            // scan going.
            if (scanning && markerCode is 0 or (>= 0xd0 and <= 0xd7)) continue;
            scanning = false;
            if (markerCode == 0xd9)
            {
                if (!complete || position != bytes.Length) throw new InvalidDataException("JPEG has no scan or has trailing data after its first terminator.");
                return;
            }
            // Restart, zero and a second start-of-image marker are invalid outside a scan.
            if (markerCode is >= 0xd0 and <= 0xd7 or 0 or 0xd8) throw new InvalidDataException("Invalid JPEG standalone marker.");
            // Marker 0x01 has no length field; every other marker is followed by a big-endian
            // length that includes its own two bytes.
            if (markerCode != 1)
            {
                if (position + 2 > bytes.Length) throw new InvalidDataException("Truncated JPEG segment.");
                var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(position, 2));
                // The length is counted from the length field, so position += length lands on the
                // next marker.
                if (length < 2 || length > bytes.Length - position) throw new InvalidDataException("Invalid JPEG segment length.");
                if (markerCode == 0xe2 && length >= 6 && bytes.Slice(position + 2, 4).SequenceEqual("MPF\0"u8))
                    throw new InvalidDataException("Multiple-picture JPEG assets are not supported.");
                position += length;
                // After the start-of-scan header, scan data follows, and the file counts as having
                // a scan so end-of-image becomes acceptable.
                if (markerCode == 0xda) scanning = complete = true;
            }
        }
        throw new InvalidDataException("JPEG scan data is missing.");
    }
}
