/*
 * Renders one imported scene into an SKImage at a requested pixel size and enforces the raster
 * limits that the import also uses. Render first checks the size, then acquires PDF page rasters
 * for PDF-fragment images and holds those leases until drawing ends. It clears to the background
 * colour, scales scene units to pixels and clips to the slide. It then draws an optional
 * background image and the visible elements in ascending ZIndex using the stroke, geometric, text
 * or image canvas renderers. Limits allow 1 to 8192 pixels per side and at most 33,554,432 pixels
 * in total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>Rasterizes the deterministic slide scene using existing image and text renderers.</summary>
internal static class PptxSlideRasterizer
{
    private const int MaxDimension = 8192;
    private const long MaxPixels = 32L * 1024 * 1024;

    /// <summary>
    /// Only the image header is read through SKCodec; when no codec can be created, the file is not
    /// checked.
    /// </summary>
    internal static void ValidateEncodedImageSize(string path)
    {
        using var codec = SKCodec.Create(path);
        if (codec is not null)
            ValidateSize(codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// Keeps the PDF page cache entries acquired for one render and releases each one on dispose,
    /// so the cached rasters stay held while the slide is drawn.
    /// </summary>
    private sealed class PdfPageLeases : IDisposable
    {
        internal List<PdfPageRasterCache.Entry> Entries { get; } = new();

        public void Dispose()
        {
            foreach (var lease in Entries)
                lease.Release();
            Entries.Clear();
        }
    }

    /// <summary>
    /// Converts points to pixels at dpi/72 with Math.Round's default round-half-to-even, e.g.
    /// 960×540 pt at 150 dpi gives 2000×1125; dpi must be within 96–300.
    /// </summary>
    internal static (int Width, int Height) GetPixelSize(Size2D points, int dpi)
    {
        if (dpi is < 96 or > 300)
            throw new ArgumentOutOfRangeException(nameof(dpi));
        var width = Math.Round(points.Width * dpi / 72.0);
        var height = Math.Round(points.Height * dpi / 72.0);
        ValidateSize(width, height);
        return ((int)width, (int)height);
    }

    internal static SKImage Render(Scene scene, int width, int height, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ValidateSize(width, height);
        var size = scene.Metadata.Size;
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height)
            || size.Width <= 0 || size.Height <= 0)
            throw new InvalidDataException("Invalid imported slide size.");
        // PDF pages are prepared before the surface is allocated, and the leases are released when
        // Render returns, after the snapshot.
        using var pdfLeases = PreparePdfPages(
            scene, width / size.Width, height / size.Height, ct);
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("Could not allocate the slide image.");
        var canvas = surface.Canvas;
        var background = scene.Metadata.BackgroundColor ?? ColorRgba.White;
        canvas.Clear(new SKColor(background.R, background.G, background.B, background.A));
        // The scale maps scene units to pixels, and the clip is non-antialiased and limited to the
        // slide rectangle.
        canvas.Scale((float)(width / size.Width), (float)(height / size.Height));
        canvas.ClipRect(SKRect.Create((float)size.Width, (float)size.Height), SKClipOperation.Intersect, false);
        using var clipGeometry = new ElementClipGeometryCache();

        // A background image is drawn through a temporary image element stretched over the whole
        // slide, before any scene element; it is never added to the scene.
        if (scene.Metadata.BackgroundResource is { Path.Length: > 0 } background_image)
        {
            var imageElement = ElementTypeRegistry.Instance.CreateElement("image",
                new Dictionary<string, object?> { ["imagePath"] = background_image.Path, ["stretch"] = 1.0 },
                new Rect2D(0, 0, size.Width, size.Height))
                ?? throw new InvalidOperationException("Image element handler is unavailable.");
            DrawElement(canvas, imageElement, clipGeometry,
                width / size.Width, height / size.Height, ct);
        }

        // OrderBy is stable, so elements with equal ZIndex keep their scene order; hidden and
        // fully transparent elements are skipped.
        foreach (var element in scene.Elements.OrderBy(static element => element.ZIndex))
        {
            ct.ThrowIfCancellationRequested();
            if (element.EffectiveIsVisible && element.Opacity > 0)
                DrawElement(canvas, element, clipGeometry,
                    width / size.Width, height / size.Height, ct);
        }

        ct.ThrowIfCancellationRequested();
        return surface.Snapshot();
    }

    /// <summary>
    /// Bounds and rotation must be finite and within float range because they are cast to float
    /// later. Non-SVG images are size-checked before a renderer is built, and any property type
    /// without a renderer throws NotSupportedException. Canvas state is restored and the renderer
    /// disposed even when drawing throws.
    /// </summary>
    private static void DrawElement(SKCanvas canvas, SceneElement element,
        ElementClipGeometryCache clipGeometry,
        double scaleX, double scaleY, CancellationToken ct)
    {
        var bounds = element.Bounds;
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y)
            || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
            || !float.IsFinite(element.Rotation)
            || Math.Abs(bounds.X) > float.MaxValue || Math.Abs(bounds.Y) > float.MaxValue
            || Math.Abs(bounds.Width) > float.MaxValue || Math.Abs(bounds.Height) > float.MaxValue)
            throw new InvalidDataException("Invalid imported element bounds.");
        if (element.Properties is ImageProperties image
            && !SvgImageDocument.IsSvgPath(image.AbsoluteImagePath))
        {
            using var codec = SKCodec.Create(image.AbsoluteImagePath)
                ?? throw new InvalidDataException("Could not read an imported image.");
            ValidateSize(codec.Info.Width, codec.Info.Height);
        }
        IDirectCanvasRenderer renderer = element.Properties switch
        {
            StrokeProperties => new StrokeCanvasRenderer(element),
            GeometricProperties => new GeometricCanvasRenderer(element),
            TextProperties => new TextCanvasRenderer(element),
            ImageProperties => new ImageCanvasRenderer(element),
            _ => throw new NotSupportedException($"Cannot render imported element {element.Type} as a static image.")
        };
        try
        {
            var context = SceneItemRenderContext.NoAnimation;
            // The stroke renderer also receives the element's position when its layout is
            // computed.
            if (renderer is StrokeCanvasRenderer stroke)
                stroke.UpdateLayout(context, (float)bounds.X, (float)bounds.Y);
            else
                renderer.UpdateLayout(context);
            // A non-positive source pixel size after layout means the image did not decode. For
            // SVG paths the file is loaded first, so an exception from SvgImageDocument.Load
            // propagates instead of the generic one.
            if (element.Properties is ImageProperties properties
                && (properties.SourcePixelWidth <= 0 || properties.SourcePixelHeight <= 0))
            {
                if (SvgImageDocument.IsSvgPath(properties.AbsoluteImagePath))
                {
                    using var stream = File.OpenRead(properties.AbsoluteImagePath);
                    using var document = SvgImageDocument.Load(stream);
                }
                throw new InvalidDataException($"Could not decode imported image '{properties.AbsoluteImagePath}'.");
            }
            ct.ThrowIfCancellationRequested();
            // Save and Restore confine the pose, translation and any clips to this element.
            canvas.Save();
            try
            {
                var drawn = clipGeometry.ApplyElementPose(canvas, element.Clips, bounds,
                    element.Pivot, element.Rotation, scaleX, scaleY);
                canvas.Translate((float)drawn.X, (float)drawn.Y);
                // PDF rasters are prepared against the final total matrix after pose and
                // translation, waiting for completion at export priority.
                if (renderer is ImageCanvasRenderer painted)
                    painted.PreparePdfRaster(canvas.TotalMatrix, ct,
                        wait: true, priority: PdfRasterPriority.Export);
                if (renderer is TextCanvasRenderer text)
                    text.PreparePdfRaster(canvas.TotalMatrix, ct,
                        wait: true, priority: PdfRasterPriority.Export);
                renderer.DrawOnCanvas(canvas, element.Opacity, context);
            }
            finally { canvas.Restore(); }
        }
        finally
        {
            if (renderer is IDisposable disposable)
                disposable.Dispose();
        }
    }

    /// <summary>
    /// Uses a throwaway 1×1 picture recording only to build the same scale plus rotation matrix the
    /// draw will use, so the renderer can compute each fragment's raster size. It acquires the
    /// cache entry for that page and blocks until it completes. On failure, already acquired leases
    /// are released before rethrowing.
    /// </summary>
    private static PdfPageLeases PreparePdfPages(Scene scene,
        double scaleX, double scaleY, CancellationToken ct)
    {
        var lease = new PdfPageLeases();
        using var recorder = new SKPictureRecorder();
        var recording = recorder.BeginRecording(SKRect.Create(1f, 1f));
        recording.Scale((float)scaleX, (float)scaleY);
        try
        {
            foreach (var element in scene.Elements)
            {
                ct.ThrowIfCancellationRequested();
                if (!element.EffectiveIsVisible || element.Opacity <= 0
                    || element.Properties is not ImageProperties { PdfFragment: { } fragment } properties)
                    continue;
                var path = properties.AbsolutePdfFragmentPath;
                if (path is null) continue;
                using var renderer = new ImageCanvasRenderer(element);
                renderer.UpdateLayout(SceneItemRenderContext.NoAnimation);
                recording.Save();
                recording.RotateDegrees(element.Rotation);
                var size = renderer.PdfRasterPixelSize(recording.TotalMatrix);
                recording.Restore();
                var rasterPage = PdfPageRasterCache.Acquire(
                    PdfPageRasterCache.NormalizeSourcePath(path),
                    fragment.Page, size.Width, size.Height);
                // A null cache entry is skipped, so nothing is leased for that element.
                if (rasterPage is null)
                    continue;
                lease.Entries.Add(rasterPage);
                // The wait is synchronous; cancellation of ct throws here and triggers the release
                // in the catch.
                rasterPage.Completion.WaitAsync(ct).GetAwaiter().GetResult();
            }
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// NaN and infinity fail the first checks. 8192×4096 equals exactly 33,554,432 pixels and
    /// passes, while 8192×4097 exceeds MaxPixels and throws.
    /// </summary>
    private static void ValidateSize(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height)
            || width < 1 || height < 1 || width > MaxDimension || height > MaxDimension
            || width * height > MaxPixels)
            throw new InvalidDataException(
                "Slide or image exceeds the raster size limit. Reduce the resolution or source image size.");
    }
}
