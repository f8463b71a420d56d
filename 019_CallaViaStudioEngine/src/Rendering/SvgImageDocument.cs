/*
 * Loads an SVG image from a stream or from parsed XML, rejects scripts, event attributes,
 * processing instructions, external references and oversized content, then keeps either a fast
 * raster form or a recorded Skia picture. Load parses the XML with DTDs prohibited and a character
 * cap, and FromXml runs ValidateXml before trying SvgRasterImage.TryCreate or falling back to full
 * SVG parsing. Each instance holds either a RasterImage or a picture, and Width, Height and the
 * byte counts read whichever is set. Draw maps the image into a destination rectangle, and
 * Rasterize builds a bitmap through Draw.
 */
using System.Xml;
using System.Xml.Linq;
using Svg;
using SkiaSharp;
using Svg.Model.Services;
using Svg.Skia;

namespace CallaVia.Studio.Engine.Rendering;
internal sealed class SvgImageDocument : IDisposable
{
    internal const int MaxXmlCharacters = 16 * 1024 * 1024;
    private const int MaxDimension = 8192;
    /// <summary>
    /// Computed as a long and equal to 67,108,864.
    /// </summary>
    private const long MaxPixels = MaxDimension * (long)MaxDimension;
    private readonly SKPicture _picture;
    /// <summary>
    /// Total decoded size of embedded raster images, added to SourceBytes only on the picture path.
    /// </summary>
    private readonly long _embeddedEncodedBytes;
    internal SvgRasterImage? RasterImage { get; }
    static SvgImageDocument()
    {
        // A static constructor runs once before the type is first used, so these library-wide
        // settings are in place before FromXml parses anything.
        SvgDocument.DisableDtdProcessing = true;
        SvgDocument.ResolveExternalXmlEntites = ExternalType.None;
        SvgDocument.ResolveExternalImages = ExternalType.None;
        SvgDocument.ResolveExternalElements = ExternalType.None;
    }
    private SvgImageDocument(SKPicture picture, long embeddedEncodedBytes)
    {
        _picture = picture;
        _embeddedEncodedBytes = embeddedEncodedBytes;
    }
    private SvgImageDocument(SvgRasterImage raster) => RasterImage = raster;
    internal float Width => RasterImage?.Width ?? _picture.CullRect.Width;
    internal float Height => RasterImage?.Height ?? _picture.CullRect.Height;
    internal long RasterBytes => RasterImage?.RasterBytes ?? 0;
    /// <summary>
    /// For a picture this is Skia's approximate picture memory plus the embedded raster bytes
    /// counted during validation.
    /// </summary>
    internal long SourceBytes => RasterImage?.EncodedBytes ?? (_picture.ApproximateBytesUsed + _embeddedEncodedBytes);
    internal static bool IsSvgPath(string path) => Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);
    internal static SvgImageDocument Load(Stream stream)
    {
        XDocument xml;
        // The XmlReader is disposed before FromXml runs, because XDocument.Load has already read
        // the whole stream into memory.
        try { using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXmlCharacters }); xml = XDocument.Load(reader); }
        catch (XmlException ex) { throw new InvalidDataException("Invalid or unsupported SVG image.", ex); }
        return FromXml(xml);
    }

    internal static SvgImageDocument FromXml(XDocument xml)
    {
        SvgRasterImage? fastPath = null;
        SKSvg? svg = null;
        try
        {
            var validation = ValidateXml(xml);
            // SingleEmbeddedRaster is null unless exactly one embedded raster was found; a
            // non-null result from TryCreate skips vector parsing entirely.
            fastPath = SvgRasterImage.TryCreate(xml, validation.SingleEmbeddedRaster);
            if (fastPath is not null)
                return new SvgImageDocument(fastPath);
            using var reader = xml.CreateReader();
            var parsed = SvgService.Open(reader)
                ?? throw new InvalidDataException("Invalid SVG document.");
            var rawDimensions = SvgService.GetDimensions(parsed);
            // Dimensions are checked twice: the declared size before the model is built, then the
            // model's cull rect after.
            ValidateDimensions(rawDimensions.Width, rawDimensions.Height);
            svg = new SKSvg();
            // The Svg.Skia version built here has no script engine, so no SVG script can run.
            var model = svg.FromSvgDocument(parsed)
                ?? throw new InvalidDataException("SVG has no renderable content.");
            ValidateDimensions(model.CullRect.Width, model.CullRect.Height);
            using var recorder = new SKPictureRecorder();
            // Recording into a fresh picture lets the SKSvg be disposed in finally while the
            // returned document keeps only the picture.
            recorder.BeginRecording(model.CullRect).DrawPicture(model);
            return new SvgImageDocument(recorder.EndRecording(), validation.EmbeddedEncodedBytes);
        }
        catch (Exception ex) when (ex is XmlException or FormatException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("Invalid or unsupported SVG image.", ex);
        }
        finally { if (svg is not null) DisposeSvg(svg); }
    }

    private static SvgValidation ValidateXml(XDocument xml)
    {
        if (xml.Root?.Name != XName.Get("svg", "http://www.w3.org/2000/svg"))
            throw new InvalidDataException("Expected an SVG root element.");
        int nodes = 0;
        int rasters = 0;
        long embedded = 0;
        SvgEmbeddedRaster? single = null;
        foreach (var node in xml.DescendantNodes())
        {
            // Every node, including text, counts toward the 20,000 limit; Take(65) stops the
            // ancestor walk early, so nesting deeper than 64 is rejected without walking the full
            // chain.
            if (++nodes > 20_000 || node.Ancestors().Take(65).Count() > 64)
                throw new InvalidDataException("SVG complexity limit exceeded.");
            if (node is XProcessingInstruction)
                throw new InvalidDataException("SVG processing instructions are not supported.");
            if (node is not XElement element)
                continue;
            if (element.Name.LocalName is "script" or "foreignObject")
                throw new InvalidDataException("Interactive SVG content is not supported.");
            foreach (var attr in element.Attributes())
            {
                // Any attribute whose local name starts with "on", such as onload, is rejected in
                // any letter case, as is xml:base.
                if (attr.Name == XNamespace.Xml + "base" || attr.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Interactive/external SVG content is not supported.");
                // Only the local name is compared, so both plain href and xlink:href are checked.
                if (attr.Name.LocalName != "href")
                    continue;
                var raster = ValidateReference(attr.Value.Trim(), element);
                if (raster is null)
                    continue;
                embedded += raster.Data.Length;
                // The first raster is kept, a second clears it, and later ones leave it null:
                // counts 1, 2, 3 give raster, null, null.
                single = ++rasters == 1 ? raster : null;
            }
        }
        return new SvgValidation(single, embedded);
    }
    private static SvgEmbeddedRaster? ValidateReference(string reference, XElement element)
    {
        // Empty and same-document fragment references are allowed and add no raster.
        if (reference.Length == 0 || reference.StartsWith('#'))
            return null;
        // Every other reference must be a PNG, JPEG or WebP base64 data URI on an image element;
        // URLs and file paths throw.
        if (element.Name.LocalName != "image" || !(
            reference.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("SVG references must be local or embedded raster images.");
        // The payload starts after the first comma of the data URI.
        var bytes = DecodeBase64(reference.AsSpan(reference.IndexOf(',') + 1));
        using var data = new MemoryStream(bytes, false);
        // The codec reads the header to get the pixel size and orientation, so those are known
        // without decoding the pixels.
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidDataException("Invalid embedded SVG image.");
        ValidateDimensions(codec.Info.Width, codec.Info.Height);
        return new SvgEmbeddedRaster(element, bytes, codec.Info.Width, codec.Info.Height,
            codec.EncodedOrigin, codec.Info.ColorSpace is null || codec.Info.ColorSpace.IsSrgb);
    }

    /// <summary>
    /// Counts non-whitespace characters and the run of trailing '=' characters; any later non-'='
    /// character resets the run. "QUJD" gives 4 characters and 0 padding, so 3 bytes; "QUI=" gives
    /// 4/4*3-1 = 2 bytes. The decode must fill exactly that many bytes.
    /// </summary>
    internal static byte[] DecodeBase64(ReadOnlySpan<char> base64)
    {
        int count = 0;
        int padding = 0;
        foreach (var c in base64)
        {
            if (char.IsWhiteSpace(c)) continue;
            count++;
            padding = c == '=' ? padding + 1 : 0;
        }
        if (count % 4 != 0 || padding > 2)
            throw new FormatException("Invalid base64 length.");
        var output = new byte[count / 4 * 3 - padding];
        if (!Convert.TryFromBase64Chars(base64, output, out int written) || written != output.Length)
            throw new FormatException("Invalid base64 payload.");
        return output;
    }
    internal static void ValidateDimensions(float width, float height)
    {
        // NaN, infinity, zero and negative sizes are all rejected.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0 ||
            width > MaxDimension || height > MaxDimension || (double)width * height > MaxPixels)
            throw new InvalidDataException("SVG dimensions exceed the supported range.");
    }

    internal void Draw(SKCanvas canvas, SKRect destination, SKPaint? paint = null, float rasterPixelsPerUnit = 0,
        CancellationToken cancellationToken = default)
    {
        // RestoreToCount in finally undoes the clip, the transforms and any SaveLayer, even on the
        // early raster return or an exception.
        int saved = canvas.Save();
        try
        {
            canvas.ClipRect(destination);
            canvas.Translate(destination.Left, destination.Top);
            // Width and height scale separately, so aspect ratio isn't kept: 100x50 drawn into
            // 200x200 scales by 2 and 4.
            canvas.Scale(destination.Width / Width, destination.Height / Height);
            if (RasterImage is { } raster)
            {
                if (paint is not null)
                    canvas.SaveLayer(paint);
                raster.Draw(canvas, rasterPixelsPerUnit, cancellationToken);
                return;
            }
            // Shifts the picture so its cull rect origin lands on the destination's top-left
            // corner.
            canvas.Translate(-_picture.CullRect.Left, -_picture.CullRect.Top);
            canvas.DrawPicture(_picture, paint);
        }
        finally { canvas.RestoreToCount(saved); }
    }
    internal SKBitmap Rasterize(int maxEdge)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEdge, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxEdge, 4096);
        // Never scales up: 2000x1000 with maxEdge 500 gives 0.25 and a 500x250 bitmap, while
        // 100x50 stays 100x50.
        float scale = Math.Min(1, maxEdge / Math.Max(Width, Height));
        var bitmap = new SKBitmap(Math.Max(1, (int)MathF.Ceiling(Width * scale)), Math.Max(1, (int)MathF.Ceiling(Height * scale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        try
        {
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            // Uses Draw's defaults: no paint, 0 raster pixels per unit and no cancellation.
            Draw(canvas, new SKRect(0, 0, bitmap.Width, bitmap.Height));
            return bitmap;
        }
        catch
        {
            // The bitmap is freed only on failure; on success the caller owns it.
            bitmap.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Called from FromXml's finally on both the success and failure paths.
    /// </summary>
    private static void DisposeSvg(SKSvg svg)
    {
        svg.Dispose();
        svg.Settings.Srgb.Dispose();
        svg.Settings.SrgbLinear.Dispose();
    }

    public void Dispose()
    {
        // The null-conditional matters because raster-backed instances never set _picture.
        _picture?.Dispose();
        RasterImage?.Dispose();
    }
    /// <summary>
    /// Carries ValidateXml's results to FromXml: the lone embedded raster, if exactly one, and the
    /// total embedded byte count.
    /// </summary>
    private readonly record struct SvgValidation(SvgEmbeddedRaster? SingleEmbeddedRaster, long EmbeddedEncodedBytes);
}
/// <summary>
/// Holds an embedded image's element, its decoded bytes and the codec's size, orientation and sRGB
/// flag.
/// </summary>
internal sealed record SvgEmbeddedRaster(XElement Element, byte[] Data, int Width, int Height,
    SKEncodedOrigin Origin, bool IsSrgb);
