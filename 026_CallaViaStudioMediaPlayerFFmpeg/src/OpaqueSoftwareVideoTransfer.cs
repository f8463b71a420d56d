/*
 * Builds a 256-entry byte table that reproduces Skia's conversion of opaque BGRA pixels from a
 * non-sRGB colour space into sRGB, then applies it to every colour byte. It is only created when
 * both spaces report identical XYZ gamut data, so just the transfer curve differs. `TryCreate`
 * returns null whenever the formats do not fit or Skia's result is not a per-channel grey mapping.
 */
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed class OpaqueSoftwareVideoTransfer
{
    /// <summary>
    /// Indexed by an input channel byte; the entry is the converted byte.
    /// </summary>
    private readonly byte[] _values;

    private OpaqueSoftwareVideoTransfer(byte[] values) => _values = values;

    internal static unsafe OpaqueSoftwareVideoTransfer? TryCreate(SKImageInfo source, SKImageInfo destination)
    {
        if (source.ColorType != SKColorType.Bgra8888 || source.AlphaType != SKAlphaType.Opaque ||
            destination.ColorType != SKColorType.Bgra8888 ||
            destination.AlphaType is not (SKAlphaType.Opaque or SKAlphaType.Premul) ||
            source.ColorSpace is not { } sourceColorSpace ||
            destination.ColorSpace is not { } destinationColorSpace ||
            !destinationColorSpace.IsSrgb || sourceColorSpace.IsSrgb ||
            !sourceColorSpace.ToColorSpaceXyz(out var sourceXyz) ||
            !destinationColorSpace.ToColorSpaceXyz(out var destinationXyz) ||
            !new ReadOnlySpan<byte>(&sourceXyz, sizeof(SKColorSpaceXyz)).SequenceEqual(
                new ReadOnlySpan<byte>(&destinationXyz, sizeof(SKColorSpaceXyz))))
            return null;
        var sourceLut = stackalloc uint[256];
        var decodedLut = stackalloc uint[256];
        // Grey ramp: `i * 0x010101` puts `i` in the B, G and R bytes. Example: 0x80 gives
        // 0xFF808080.
        for (uint i = 0; i < 256; i++) sourceLut[i] = 0xFF000000 | (i * 0x010101);
        using var table = new SKPixmap(
            new SKImageInfo(256, 1, SKColorType.Bgra8888, SKAlphaType.Opaque, sourceColorSpace),
            (nint)sourceLut, 1024);
        var decodeInfo = new SKImageInfo(256, 1, SKColorType.Bgra8888, destination.AlphaType, destinationColorSpace);
        if (!table.ReadPixels(decodeInfo, (nint)decodedLut, 1024)) return null;
        var values = new byte[256];
        for (var i = 0; i < values.Length; i++)
        {
            var pixel = decodedLut[i];
            var value = (byte)pixel;
            // Each entry must stay grey and opaque; otherwise channels interact and one shared
            // table cannot represent the conversion.
            if ((byte)(pixel >> 8) != value || (byte)(pixel >> 16) != value ||
                (byte)(pixel >> 24) != 0xFF) return null;
            values[i] = value;
        }

        return new OpaqueSoftwareVideoTransfer(values);
    }

    /// <summary>
    /// Checks sizes, formats, strides and pointers, then walks rows by each pixmap's own
    /// `RowBytes`, so row padding is allowed. The offsets are computed as `long`.
    /// </summary>
    internal unsafe void Apply(SKPixmap source, SKBitmap destination)
    {
        var width = source.Width;
        var height = source.Height;
        if (width <= 0 || height <= 0 || destination.Width != width || destination.Height != height ||
            source.ColorType != SKColorType.Bgra8888 || source.AlphaType != SKAlphaType.Opaque ||
            destination.ColorType != SKColorType.Bgra8888 || source.RowBytes < width * 4L ||
            destination.RowBytes < width * 4L || source.GetPixels() == nint.Zero ||
            destination.GetPixels() == nint.Zero)
            throw new ArgumentException("Invalid opaque transfer pixels.");
        var src = (byte*)source.GetPixels();
        var dst = (byte*)destination.GetPixels();
        fixed (byte* values = _values)
        {
            for (var y = 0; y < height; y++)
            {
                var input = src + (long)y * source.RowBytes;
                var output = dst + (long)y * destination.RowBytes;
                // The same table serves B, G and R, so byte order needs no handling.
                for (var x = 0; x < width; x++, input += 4, output += 4)
                {
                    *output = values[*input];
                    output[1] = values[input[1]];
                    output[2] = values[input[2]];
                    // Alpha is copied unchanged; the opaque source keeps it at 0xFF, which is also
                    // valid for a premultiplied destination.
                    output[3] = input[3];
                }
            }
        }
    }
}
