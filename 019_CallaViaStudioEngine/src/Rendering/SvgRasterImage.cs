/*
 * Recognises an SVG whose entire content is one embedded PNG, JPEG or WebP raster drawn under a
 * rectangular clip, and turns it into a drawable object. TryCreate checks the document against a
 * strict allow-list and returns null on any mismatch. It maps the image and clip rectangles onto a
 * whole-unit surface. Decoding is deferred: Draw and Bitmap ask EnsureRaster for a pixel size, and
 * EnsureRaster decodes the retained encoded bytes through ScaledRasterDecoder only when the held
 * bitmap is too small. The encoded bytes are dropped once a decode reports no reduction.
 */
using System.Globalization;
using System.Xml.Linq;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>Exactly one embedded PNG, JPEG or WebP raster stretched to one exact finite rectangle.</summary>
internal sealed class SvgRasterImage : IDisposable
{
    /// <summary>
    /// One cubic Mitchell sampler is shared by every instance. It is used when the possibly reduced
    /// raster is stretched into ImageRect.
    /// </summary>
    private static readonly SKSamplingOptions ImageSampling = new(SKCubicResampler.Mitchell);
    private readonly SKPaint _paint = new() { IsAntialias = true };
    /// <summary>
    /// Becomes null after a decode that the decoder reports as unreduced, after which EncodedBytes
    /// reports 0.
    /// </summary>
    private byte[] _encoded;
    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private SKBitmap _bitmap;
    private SKImage _image;
    /// <summary>
    /// Records whether the held bitmap came from a reduced decode. IsReduced reports it only once a
    /// bitmap exists.
    /// </summary>
    private bool _reduced;

    /// <summary>
    /// Only TryCreate calls this, after all validation has passed.
    /// </summary>
    private SvgRasterImage(
        byte[] encoded,
        int sourceWidth,
        int sourceHeight,
        float width,
        float height,
        SKRect imageRect,
        SKRect clipRect)
    {
        _encoded = encoded;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        Width = width;
        Height = height;
        ImageRect = imageRect;
        ClipRect = clipRect;
    }

    /// <summary>
    /// Width and Height are the rounded surface size, not the SVG's own width and height.
    /// </summary>
    internal float Width { get; }
    internal float Height { get; }
    /// <summary>
    /// Both rectangles are already mapped through TryCreate's scale-and-centre transform into
    /// surface units.
    /// </summary>
    internal SKRect ImageRect { get; }
    internal SKRect ClipRect { get; }
    internal long EncodedBytes => _encoded?.Length ?? 0L;
    internal long RasterBytes => ScaledRasterDecoder.BytesOf(_bitmap);
    internal bool IsReduced => _bitmap != null && _reduced;
    /// <summary>
    /// Asks for the full source size, so reading this can replace a smaller reduced bitmap with a
    /// new decode.
    /// </summary>
    internal SKBitmap Bitmap
    {
        get
        {
            EnsureRaster(_sourceWidth, _sourceHeight);
            return _bitmap;
        }
    }

    internal void Draw(SKCanvas canvas, float outputPixelsPerUnit,
        CancellationToken cancellationToken = default)
    {
        // When outputPixelsPerUnit is zero, negative, NaN or infinite, the full source size is
        // requested.
        int needWidth = _sourceWidth, needHeight = _sourceHeight;
        // Example: a 400x400 source shown in a 100x100 ImageRect at 2 pixels per unit gives a
        // scale of 0.25 * 2 * 1.25 = 0.625. That scale is handed to RasterSize.
        if (outputPixelsPerUnit > 0f && float.IsFinite(outputPixelsPerUnit))
        {
            // A 1.25x margin over observed device-pixel coverage avoids retaining source resolution.
            float scale = Math.Max(ImageRect.Width / _sourceWidth,
                ImageRect.Height / _sourceHeight) * outputPixelsPerUnit * 1.25f;
            (needWidth, needHeight) = ScaledRasterDecoder.RasterSize(
                _sourceWidth, _sourceHeight, scale);
        }
        // The raster must exist before _image is drawn. The clip is antialiased and intersects any
        // clip the canvas already has.
        EnsureRaster(needWidth, needHeight, cancellationToken);
        canvas.ClipRect(ClipRect, SKClipOperation.Intersect, true);
        canvas.DrawImage(_image, ImageRect, ImageSampling, _paint);
    }

    private void EnsureRaster(int needWidth, int needHeight,
        CancellationToken cancellationToken = default)
    {
        // The held bitmap is reused whenever it is at least as large in both dimensions, so a
        // later smaller request never shrinks it.
        if (_bitmap != null && _bitmap.Width >= needWidth && _bitmap.Height >= needHeight)
        {
            return;
        }
        using SKCodec codec = SKCodec.Create(
            new MemoryStream(_encoded ?? throw new InvalidOperationException(
                "The embedded SVG payload was released with a full-resolution raster held."), false))
            ?? throw new InvalidDataException("Invalid embedded SVG bitmap.");
        // The target info keeps the codec's full dimensions as premultiplied BGRA. The needed size
        // is passed separately so the decoder can choose a smaller result.
        SKImageInfo info = new(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888,
            SKAlphaType.Premul);
        SKBitmap decoded = ScaledRasterDecoder.Decode(codec, info,
            needWidth, needHeight, out bool reducedNow, null, cancellationToken)
            ?? throw new InvalidDataException("Cannot decode embedded SVG bitmap.");
        SKImage image;
        // The image is built over the decoded bitmap's pixel memory, which is why _bitmap is kept
        // alongside _image.
        try
        {
            image = SKImage.FromPixels(decoded.Info, decoded.GetPixels(), decoded.RowBytes)
                ?? throw new InvalidDataException("Cannot wrap embedded SVG bitmap.");
        }
        catch
        {
            // If wrapping fails, the new bitmap is released and the previous raster stays in
            // place.
            decoded.Dispose();
            throw;
        }
        // The old image is released before the bitmap whose pixels it was built over.
        _image?.Dispose();
        _bitmap?.Dispose();
        _bitmap = decoded;
        _image = image;
        _reduced = reducedNow;
        if (!reducedNow)
        {
            _encoded = null;
        }
    }

    /// <summary>
    /// Returns null, never throws, for documents outside the accepted shape, and also returns null
    /// when embedded is null.
    /// </summary>
    internal static SvgRasterImage TryCreate(XDocument xml, SvgEmbeddedRaster embedded)
    {
        if (embedded == null)
        {
            return null;
        }
        XNamespace ns = "http://www.w3.org/2000/svg";
        XElement root = xml.Root;
        // Imported SVGs can deliberately use exactly this fixed shape. The decoder does not interpret
        // arbitrary SVG trees as raster draws: every element must match the complete allow-list and
        // the image must be the single, exact terminal draw, so the caller falls back to its path parser
        // whenever anything in the document or image element disagrees.
        if (!HasOnlyAttributes(root, "width", "height", "viewBox")
            || !Number(root, "width", out float width) || !Number(root, "height", out float height)
            || width <= 0f || height <= 0f || width > 8192f || height > 8192f
            || (double)width * height > 8192d * 4096d
            || ((string)root.Attribute("viewBox") ?? "").Split(
                new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            is not { Length: 4 } box
            || !Scalar(box[0], out float minX) || minX != 0f || !Scalar(box[1], out float minY)
            || minY != 0f || !Scalar(box[2], out float viewWidth) || viewWidth != width
            || !Scalar(box[3], out float viewHeight) || viewHeight != height
            || root.Elements().ToArray() is not { Length: 2 } children
            || children[0].Name != ns + "defs" || children[1].Name != ns + "image")
        {
            // Example that passes: width="300" height="200" viewBox="0,0,300,200", with defs first
            // and image second. Commas, spaces, tabs and line breaks all separate viewBox values.
            return null;
        }
        XElement defs = children[0];
        XElement[] defsChildren = defs.Elements().ToArray();
        // The defs element may carry no attributes at all. Its sole child is a clipPath with only
        // an id.
        if (!HasOnlyAttributes(defs) || defsChildren.Length != 1
            || defsChildren[0].Name != ns + "clipPath" || !HasOnlyAttributes(defsChildren[0], "id"))
        {
            return null;
        }
        XElement clip = defsChildren[0];
        // The id must be non-blank because the image's clip-path must reference it exactly.
        if (string.IsNullOrWhiteSpace((string)clip.Attribute("id")))
        {
            return null;
        }
        XElement[] clipChildren = clip.Elements().ToArray();
        if (clipChildren.Length != 1 || clipChildren[0].Name != ns + "path"
            || !HasOnlyAttributes(clipChildren[0], "d") || clipChildren[0].HasElements)
        {
            return null;
        }
        using SKPath clipPath = SKPath.ParseSvgPathData((string)clipChildren[0].Attribute("d") ?? "");
        // The clip must be an axis-aligned rectangle starting at the origin and covering at least
        // the whole viewport, so it never cuts into the visible area.
        if (clipPath == null || !clipPath.IsRect || clipPath.Bounds.Left != 0f
            || clipPath.Bounds.Top != 0f || clipPath.Bounds.Right < width
            || clipPath.Bounds.Bottom < height)
        {
            return null;
        }
        XElement image = children[1];
        // The opacity attribute is required and must equal exactly 1. The aspect ratio must be
        // "none", and clip-path must be exactly url(#id).
        if (!HasOnlyAttributes(image, "x", "y", "width", "height", "preserveAspectRatio",
                "clip-path", "opacity", "href") || image.HasElements
            || (string)image.Attribute("preserveAspectRatio") != "none"
            || (string)image.Attribute("clip-path") != "url(#" + (string)clip.Attribute("id") + ")"
            || !Number(image, "opacity", out float opacity) || opacity != 1f
            || !Number(image, "x", out float x) || !Number(image, "y", out float y)
            || !Number(image, "width", out float imageWidth)
            || !Number(image, "height", out float imageHeight) || imageWidth <= 0f || imageHeight <= 0f
            || !float.IsFinite(x + imageWidth) || !float.IsFinite(y + imageHeight))
        {
            return null;
        }
        // The image must cover the whole viewport. Example: width 300 with x=-10 and image width
        // 320 reaches 310, so it passes.
        if (x > 0f || y > 0f || x + imageWidth < width || y + imageHeight < height)
        {
            return null;
        }
        // HasOnlyAttributes accepts both a plain href and xlink:href, so both may be present and
        // must be counted here.
        XAttribute[] hrefs = image.Attributes().Where(attribute => attribute.Name.LocalName == "href").ToArray();
        if (hrefs.Length != 1)
        {
            return null; // duplicate href forms are not one effective image draw
        }
        string encoded = hrefs[0].Value;
        // Only the data-URI prefix is checked here, case-insensitively. The pixel bytes themselves
        // come from embedded.Data.
        if (!encoded.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
            && !encoded.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
            && !encoded.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The pre-decoded metadata must describe this very element, with top-left origin and sRGB.
        // The limits are at most 8192 per side and 33554432 (8192 * 4096) pixels.
        if (!ReferenceEquals(embedded.Element, image)
            || embedded.Origin != SKEncodedOrigin.TopLeft
            || embedded.Width > 8192 || embedded.Height > 8192
            || (long)embedded.Width * embedded.Height > 33554432L
            || !embedded.IsSrgb)
        {
            return null;
        }

        // Rounding to whole units gives the integer surface; the content is scaled and centred into it.
        float rectWidth = (float)Math.Round(width);
        float rectHeight = (float)Math.Round(height);
        // A width or height below 0.5 rounds to 0 and is rejected.
        if (rectWidth <= 0f || rectHeight <= 0f)
        {
            return null;
        }
        // Example: width 300.4 and height 200 give a 300x200 surface. The scale is min(0.99867, 1)
        // = 0.99867, offsetX is about 0 and offsetY is about 0.13, which centres the content
        // vertically.
        float scale = Math.Min(rectWidth / width, rectHeight / height);
        float offsetX = rectWidth / 2f - (width / 2f) * scale;
        float offsetY = rectHeight / 2f - (height / 2f) * scale;
        SKMatrix transform = SKMatrix.CreateScaleTranslation(scale, scale, offsetX, offsetY);
        SKRect destination = SKRect.Create(x, y, imageWidth, imageHeight);
        return new SvgRasterImage(embedded.Data, embedded.Width, embedded.Height, rectWidth, rectHeight,
            transform.MapRect(destination), transform.MapRect(clipPath.Bounds));
    }

    /// <summary>
    /// Namespace declarations are ignored. Every other attribute's local name must be listed, and
    /// it must either have no namespace or be exactly xlink:href. With no names given, any real
    /// attribute fails.
    /// </summary>
    private static bool HasOnlyAttributes(XElement element, params string[] names)
    {
        foreach (XAttribute attribute in element.Attributes())
        {
            if (attribute.IsNamespaceDeclaration)
            {
                continue;
            }
            if (!names.Contains(attribute.Name.LocalName)
                || (attribute.Name.NamespaceName.Length != 0
                    && attribute.Name != System.Xml.Linq.XName.Get("href",
                        "http://www.w3.org/1999/xlink")))
            {
                return false;
            }
        }
        return true;
    }

    private static bool Number(XElement element, string name, out float value)
    {
        return Scalar((string)element.Attribute(name), out value);
    }

    /// <summary>
    /// Missing attributes reach here as null and fail to parse, so every attribute read through
    /// Number is effectively required. Parsing uses the invariant culture, and infinities and NaN
    /// are rejected.
    /// </summary>
    private static bool Scalar(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && float.IsFinite(value);
    }

    /// <summary>
    /// Releases the image before the bitmap it was built over, then releases the shared paint.
    /// </summary>
    public void Dispose()
    {
        _image?.Dispose();
        _image = null;
        _bitmap?.Dispose();
        _bitmap = null;
        _paint.Dispose();
    }
}
