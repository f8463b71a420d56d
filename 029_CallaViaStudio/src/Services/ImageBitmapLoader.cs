/*
 * Loads Avalonia bitmaps from a file path or a byte array. SVG input is rasterized through
 * SvgImageDocument, encoded to PNG and decoded as a bitmap; other input is decoded directly.
 */
using System.IO;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Services;

internal static class ImageBitmapLoader
{
    internal static Avalonia.Media.Imaging.Bitmap Load(string path)
    {
        if (!SvgImageDocument.IsSvgPath(path))
        {
            return new Avalonia.Media.Imaging.Bitmap(path);
        }

        using var stream = File.OpenRead(path);
        return LoadSvg(stream);
    }

    /// <summary>
    /// If SKCodec.Create recognizes the bytes, they are decoded as a raster image; otherwise they
    /// are treated as SVG. Each reader gets a fresh stream positioned at the start.
    /// </summary>
    internal static Avalonia.Media.Imaging.Bitmap Load(byte[] bytes)
    {
        using var codecStream = new MemoryStream(bytes, writable: false);
        using var codec = SkiaSharp.SKCodec.Create(codecStream);
        if (codec is not null)
        {
            using var readableStream = new MemoryStream(bytes, writable: false);
            return new Avalonia.Media.Imaging.Bitmap(readableStream);
        }

        using var svgStream = new MemoryStream(bytes, writable: false);
        return LoadSvg(svgStream);
    }

    /// <summary>
    /// The rasterized image is encoded to PNG, and a null encode result throws
    /// InvalidDataException.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap LoadSvg(Stream stream)
    {
        using var document = SvgImageDocument.Load(stream);
        using var rendered = document.Rasterize(1024);
        using var image = SkiaSharp.SKImage.FromBitmap(rendered);
        using var data = image.Encode(
                             SkiaSharp.SKEncodedImageFormat.Png,
                             quality: 100) ??
                         throw new InvalidDataException("Cannot create SVG thumbnail.");
        using var encoded = data.AsStream();
        return new Avalonia.Media.Imaging.Bitmap(encoded);
    }
}
