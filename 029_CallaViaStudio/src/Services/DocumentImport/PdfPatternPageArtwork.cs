/*
 * Decides whether a PDF page's artwork must be rasterized and renders it to PNG. IsRequired flags
 * pages whose colors, masks, or overlaps of text and images with paths need a page image. Render
 * first tries a single-page copy with text removed, reopening it to prove no letters remain, and
 * rasterizes that. Any failure other than cancellation or out-of-memory falls back to rasterizing
 * the original page, which the returned flag reports.
 */
using System.IO;
using System.Linq;
using System.Threading;
using PDFtoImage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using SkiaSharp;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class PdfPatternPageArtwork
{
    private const int MaxRasterDimension = 4096;
    internal static bool IsRequired(Page page, bool preserveImagePathOrder = false)
    {
        // Pattern or CMYK paint on any path forces raster artwork.
        if (page.Paths.Any(path => path.IsFilled && path.FillColor is PatternColor or CMYKColor ||
            path.IsStroked && path.StrokeColor is PatternColor or CMYKColor))
            return true;
        // With preserveImagePathOrder only filled or stroked paths count and image-path overlap is
        // ignored; overlap tests use strict inequalities, so shapes that merely touch at an edge
        // do not count.
        var pathBounds = page.Paths.Where(path => !preserveImagePathOrder || path.IsFilled || path.IsStroked)
            .Select(path => path.GetBoundingRectangle()).OfType<PdfRectangle>().ToArray();
        if (page.Letters.Any(letter => pathBounds.Any(path => path.Left < letter.BoundingBox.Right && path.Right > letter.BoundingBox.Left &&
            path.Bottom < letter.BoundingBox.Top && path.Top > letter.BoundingBox.Bottom)))
            return true;
        return page.GetImages().Any(image =>
            image.ColorSpaceDetails is not (DeviceRgbColorSpaceDetails or DeviceGrayColorSpaceDetails) ||
            image.IsImageMask || image.MaskImage is not null || image.ImageDictionary.ContainsKey(NameToken.Mask) ||
            image.Decode.Count > 0 ||
            !preserveImagePathOrder && pathBounds.Any(path => path.Left < image.BoundingBox.Right && path.Right > image.BoundingBox.Left &&
                path.Bottom < image.BoundingBox.Top && path.Top > image.BoundingBox.Bottom));
    }

    internal static (byte[] Bytes, bool SourceArtwork) Render(PdfDocument document, byte[] source, Page page, int dpi, IImportDiagnostics log, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[] artworkSource;
        try
        {
            // These cases are thrown on purpose so the catch below takes the whole-page fallback.
            if (page.Letters.Any(letter => letter.RenderingMode.IsClip() || letter.Color is PatternColor) ||
                page.GetAnnotations().Any(annotation => annotation.AnnotationDictionary.Data.ContainsKey("AP")))
                throw new NotSupportedException("PDF text clipping, patterned text or annotation appearance requires a complete page image.");
            using var withoutText = new MemoryStream();
            PdfTextRemover.RemoveText(document, withoutText, [page.Number]);
            cancellationToken.ThrowIfCancellationRequested();
            // Reopen the exact output before accepting it. A zero-length, encrypted or multi-page
            // remover result must not be exported as a valid canonical single-page document.
            artworkSource = withoutText.ToArray();
            using var artwork = PdfDocument.Open(artworkSource);
            if (artwork.NumberOfPages != 1 || artwork.GetPage(1).Letters.Count != 0)
                throw new NotSupportedException("PDF text remains in the artwork layer.");
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            // Some vector fonts cannot be removed without losing glyph shapes. Keep the complete
            // original PDF page; its text stays native on top of the page artwork image.
            log.LogWarning(error, "PDF страница {Page}: сложный текст не отделён от оформления; только эта страница импортируется изображением", page.Number);
            // page.Number is 1-based, so the original page index is one less; the stripped copy,
            // checked to hold one page, is rendered at index 0, and SourceArtwork tells the caller
            // which image it got.
            return (RenderPng(source, page.Number - 1, page, dpi, cancellationToken), false);
        }
        return (RenderPng(artworkSource, 0, page, dpi, cancellationToken), true);
    }

    private static byte[] RenderPng(byte[] source, int index, Page page, int dpi, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!double.IsFinite(page.Width) || !double.IsFinite(page.Height) ||
            page.Width <= 0 || page.Height <= 0 || dpi <= 0) throw new NotSupportedException("Invalid PDF artwork dimensions.");
        // Scale is the DPI scale capped so the longer side stays within 4096 pixels: a 612×792 pt
        // page at 150 dpi gives 1275×1650, while at 600 dpi the cap wins with scale 4096/792 and
        // 3166×4096.
        var scale = Math.Min(dpi / 72d, MaxRasterDimension / Math.Max(page.Width, page.Height));
        var width = Math.Clamp((int)Math.Ceiling(page.Width * scale), 1, MaxRasterDimension);
        var height = Math.Clamp((int)Math.Ceiling(page.Height * scale), 1, MaxRasterDimension);
        // Areas the page does not paint stay transparent in the PNG.
        using var bitmap = Conversion.ToImage(source, index, options: new RenderOptions(
            Dpi: 300, Width: width, Height: height, Rotation: PdfRotation.Rotate0,
            AntiAliasing: PdfAntiAliasing.All, BackgroundColor: SKColors.Transparent));
        cancellationToken.ThrowIfCancellationRequested();
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("PDF artwork PNG encoding failed.");
        cancellationToken.ThrowIfCancellationRequested();
        return encoded.ToArray();
    }
}
