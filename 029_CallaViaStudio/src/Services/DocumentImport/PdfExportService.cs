/*
 * Exports a project to a PDF file with one page per scene, drawn with SkiaSharp. ExportAsync
 * captures a serialized snapshot of the project on the calling thread, then rebuilds an
 * independent presentation from it on a worker thread and hands that copy to Write, so drawing
 * never reads the live project. Write streams pages into a temporary file and moves it over the
 * target only after every page succeeded. Each page draws DrawBackground first, then every visible
 * element through DrawElement, which falls back to DrawPlaceholder for types the canvas cannot
 * render.
 */
using Material.Icons;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.UI.Serialization;

namespace CallaVia.Studio.Services.DocumentImport;

public sealed class PdfExportService
{
    private sealed class ExportElementSerializer : IElementSerializer
    {
        private readonly UIElementSerializer _inner = new();
        /// <summary>
        /// The exported DTO carries EffectiveIsVisible in place of the element's own flag, so after
        /// the round trip the copy's IsVisible, tested in Write, holds that value.
        /// </summary>
        public SceneElementDto SerializeElement(SceneElement element) => _inner.SerializeElement(element) with { IsVisible = element.EffectiveIsVisible };
    }

    /// <summary>
    /// PDF points are 1/72 inch and pixels are taken as 1/96 inch, hence 0.75; a 1920×1080 scene
    /// becomes a 1440×810 pt page.
    /// </summary>
    private const float PointsPerPixel = 0.75f;

    public Task ExportAsync(Project project, string outputPath, CancellationToken cancellationToken = default, IProgress<(int Completed, int Total)>? progress = null, bool compressImages = false)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot is taken before Task.Run, on the caller's thread; the resource base path
        // and background opacity are copied alongside because the rebuilt presentation is given
        // them separately.
        var snapshot = new ProjectSerializer(new ExportElementSerializer(), true).CaptureSnapshot(project);
        var resourceBase = project.ResourceBasePath;
        var backgroundOpacity = project.BackgroundOpacity;
        // Distinct guards ToDictionary against enum members sharing one value, which would throw
        // on a duplicate key; the table holds a label for every ElementType, so placeholder
        // lookups do not miss.
        var labels = Enum.GetValues<ElementType>().Distinct().ToDictionary(type => type, type => LocalizationManager.Instance.Get($"ElementTypeName_{type}"));
        return Task.Run(() =>
        {
            var presentation = new ProjectDeserializer(new UIElementFactory()).CreatePresentation(snapshot);
            presentation.ResourceBasePath = resourceBase;
            presentation.BackgroundOpacity = backgroundOpacity;
            Write(presentation, outputPath, labels, cancellationToken, progress, compressImages);
        }, cancellationToken);
    }

    private static void Write(Project project, string outputPath, IReadOnlyDictionary<ElementType, string> labels, CancellationToken token, IProgress<(int Completed, int Total)>? progress, bool compressImages)
    {
        // An empty project is refused before any file is created.
        if (project.Scenes.Count == 0) throw new InvalidOperationException(LocalizationManager.Instance.Get("PdfExportEmpty"));
        var outputFullPath = Path.GetFullPath(outputPath);
        // The temporary file sits in the target's directory with a dot prefix and a random GUID,
        // so the final File.Move stays within one directory and CreateNew fails rather than
        // reusing a stray file.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(outputFullPath)!, $".{Path.GetFileName(outputFullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using var geometryCache = new ElementClipGeometryCache();
            // In Skia's PDF backend an encoding quality above 100 asks for lossless images, while
            // 95 allows lossy compression when compressImages is set; a null document becomes an
            // IOException.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata(72f, compressImages ? 95 : 101)) ?? throw new IOException("Could not create PDF document."))
            {
                var completed = 0;
                // A (0, total) report comes before the first page, then each finished page reports
                // its running count, e.g. 1 of 3, 2 of 3, 3 of 3.
                if (progress is not null) progress.Report((0, project.Scenes.Count));
                foreach (var scene in project.Scenes)
                {
                    token.ThrowIfCancellationRequested();
                    var size = scene.Metadata.Size;
                    // Sizes must be finite, positive and at most 100,000 pixels per side; anything
                    // else aborts the whole export.
                    if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0 || size.Width > 100_000 || size.Height > 100_000)
                        throw new InvalidDataException(LocalizationManager.Instance.Get("PdfExportInvalidSize"));
                    // SKDocument uses 72 DPI, but CallaVia.Studio scene dimensions are pixels. Convert explicitly.
                    var canvas = document.BeginPage((float)size.Width * PointsPerPixel, (float)size.Height * PointsPerPixel);
                    try
                    {
                        // Scaling after BeginPage lets all later drawing use scene pixels, and the
                        // clip keeps elements from spilling past the page edge.
                        canvas.Scale(PointsPerPixel);
                        canvas.ClipRect(new SKRect(0, 0, (float)size.Width, (float)size.Height), SKClipOperation.Intersect, false);
                        DrawBackground(canvas, scene, project);
                        // Pinned elements are added to every scene and merged into one order by
                        // LayerHint, then ZIndex; OrderBy is stable, so ties keep scene elements
                        // ahead of pinned ones in their listed order.
                        foreach (var element in (IEnumerable<SceneElement>)scene.Elements.Concat(project.PinnedElements).OrderBy(element => element.LayerHint).ThenBy(element => element.ZIndex))
                        {
                            token.ThrowIfCancellationRequested();
                            // Hidden or fully transparent elements are skipped before any renderer
                            // is created.
                            if (!element.IsVisible || element.Opacity <= 0) continue;
                            DrawElement(canvas, element, labels, geometryCache, token);
                        }
                    }
                    finally { document.EndPage(); }
                    progress?.Report((++completed, project.Scenes.Count));
                }
                // Close finishes the PDF, and the flush pushes it to disk before the rename, so
                // the target is only replaced by a completely written file.
                document.Close();
                stream.Flush(flushToDisk: true);
            }
            // A cancel that arrives after the last page still leaves any existing output file
            // untouched.
            token.ThrowIfCancellationRequested();
            File.Move(temporaryPath, outputFullPath, overwrite: true);
        }
        finally
        {
            // On any failure or cancel the temporary file is removed; after a successful move it
            // no longer exists, so nothing is deleted.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Paints white first so partial opacity blends against white. A solid color wins over an
    /// image: its alpha is scaled by the clamped BackgroundOpacity, e.g. A=200 at 0.5 gives 100,
    /// and the method returns. Otherwise the image is fitted whole inside the scene, centered
    /// vertically and, unless alignX says left or right, horizontally. With neither set, the page
    /// stays white.
    /// </summary>
    private static void DrawBackground(SKCanvas canvas, Scene scene, Project project)
    {
        canvas.Clear(SKColors.White);
        var w = (float)scene.Metadata.Size.Width; var h = (float)scene.Metadata.Size.Height;
        using var paint = new SKPaint { IsAntialias = true };
        var opacity = Math.Clamp(project.BackgroundOpacity, 0, 1);
        if (scene.Metadata.BackgroundColor is { } color) { paint.Color = new SKColor(color.R, color.G, color.B, (byte)(color.A * opacity)); canvas.DrawRect(0, 0, w, h, paint); return; }
        if (scene.Metadata.BackgroundResource is { IsEmpty: false } background)
        {
            var path = background.GetAbsolutePath(project.ResourceBasePath);
            using var image = SKImage.FromEncodedData(path) ?? throw new InvalidDataException("Cannot decode background: " + Path.GetFileName(path));
            // Contain fit: a 1000×1000 image in a 1920×1080 scene scales by 1.08 to 1080×1080, so
            // x = 420 when centered.
            var scale = Math.Min(w / image.Width, h / image.Height); var iw = image.Width * scale; var ih = image.Height * scale;
            var x = (w - iw) / 2f;
            if (background.Metadata?.TryGetValue("alignX", out var alignment) == true)
            {
                if (string.Equals(alignment?.ToString(), "left", StringComparison.OrdinalIgnoreCase)) x = 0;
                if (string.Equals(alignment?.ToString(), "right", StringComparison.OrdinalIgnoreCase)) x = w - iw;
            }
            // The image receives its opacity through the paint's alpha; white leaves its colors
            // unchanged.
            paint.Color = SKColors.White.WithAlpha((byte)(255 * opacity));
            canvas.DrawImage(image, new SKRect(x, (h - ih) / 2, x + iw, (h + ih) / 2), new SKSamplingOptions(SKFilterMode.Linear), paint);
        }
    }

    private static void DrawElement(SKCanvas canvas, SceneElement element, IReadOnlyDictionary<ElementType, string> labels, ElementClipGeometryCache clipGeometry, CancellationToken token)
    {
        var bounds = element.Bounds;
        // Restoring to this count in finally undoes the pose, the translation and any saves a
        // renderer leaves behind, even when drawing throws.
        var save = canvas.Save();
        try
        {
            // ApplyElementPose applies clips and rotation about the pivot and returns the bounds
            // to draw in; translating to their origin lets renderers work in element-local
            // coordinates.
            var renderBounds = clipGeometry.ApplyElementPose(canvas, element.Clips, bounds, element.Pivot, element.Rotation, 1, 1);
            canvas.Translate((float)renderBounds.X, (float)renderBounds.Y);
            if (!ElementTypeRegistry.Instance.IsCanvasRendered(element.Type))
            {
                // PDF has no portable way to execute the WebView2/Win32 player surface.
                DrawPlaceholder(canvas, element, labels[element.Type]);
                return;
            }
            using var renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);
            var context = SceneItemRenderContext.NoAnimation;
            if (renderer is IOutputScaledRaster outputScaled)
                // 1.5 preserves source detail for PDF print quality without an unbounded request scale.
                outputScaled.SetOutputPixelScale(PointsPerPixel * 2f, token);
            // Stroke renderers skip UpdateLayout and take opacity and the original bounds offset
            // directly.
            if (renderer is StrokeCanvasRenderer stroke) stroke.DrawOnCanvas(canvas, (float)element.Opacity, (float)bounds.X, (float)bounds.Y, context);
            else
            {
                renderer.UpdateLayout(context);
                if (renderer is ImageCanvasRenderer rasterImage)
                {
                    // Image and text renderers rasterize against the full current matrix, which
                    // already holds the 0.75 page scale and the pose. An image with nothing
                    // decoded fails the export rather than leaving a blank spot.
                    rasterImage.PreparePdfRaster(canvas.TotalMatrix, token);
                    if (!rasterImage.HasDecodedContent) throw new InvalidDataException(LocalizationManager.Instance.Get("PdfExportMissingImage"));
                }
                if (renderer is TextCanvasRenderer rasterText) rasterText.PreparePdfRaster(canvas.TotalMatrix, token);
                renderer.DrawOnCanvas(canvas, (float)element.Opacity, context);
            }
        }
        finally { canvas.RestoreToCount(save); }
    }

    /// <summary>
    /// Draws a grey box with the element type's icon and a label in element-local coordinates. The
    /// layer applies element opacity once to the whole group, so box, icon and text do not blend
    /// with each other. Elements with no area draw nothing.
    /// </summary>
    private static void DrawPlaceholder(SKCanvas canvas, SceneElement element, string label)
    {
        var width = (float)element.Bounds.Width; var height = (float)element.Bounds.Height;
        if (width <= 0 || height <= 0) return;
        using var groupOpacity = new SKPaint { Color = SKColors.White.WithAlpha((byte)(Math.Clamp(element.Opacity, 0, 1) * 255)) };
        var group = canvas.SaveLayer(groupOpacity);
        try
        {
            canvas.ClipRect(new SKRect(0, 0, width, height), SKClipOperation.Intersect, false);
            using var backgroundPaint = new SKPaint { IsAntialias = true, Color = new SKColor(235, 235, 235) };
            canvas.DrawRect(0, 0, width, height, backgroundPaint);
            using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(80, 80, 80) };
            using var icon = SKPath.ParseSvgPathData(MaterialIconDataProvider.GetData(ElementTypeRegistry.Instance.GetIcon(element.Type)));
            if (icon is not null)
            {
                // The icon's larger side becomes 28% of the shorter box side, centered at half
                // width and 40% height; a 400×200 box gives a 56-pixel icon.
                var iconSize = Math.Min(width, height) * 0.28f;
                var bounds = icon.Bounds; var scale = iconSize / Math.Max(bounds.Width, bounds.Height);
                var iconSave = canvas.Save();
                canvas.Translate(width / 2 - bounds.MidX * scale, height * 0.4f - bounds.MidY * scale);
                canvas.Scale(scale);
                canvas.DrawPath(icon, paint);
                canvas.RestoreToCount(iconSave);
            }
            // Font size is 12% of the height clamped to 8–28, then shrunk to fit 90% of the width:
            // text measuring 500 in a 400-wide box scales by 360/500 = 0.72.
            using var typeface = SKTypeface.FromFamilyName("Arial"); using var font = new SKFont(typeface, Math.Clamp(height * 0.12f, 8, 28));
            var text = string.IsNullOrWhiteSpace(element.Name) ? label : label + ": " + element.Name;
            var measured = font.MeasureText(text); if (measured > width * 0.9f) font.Size *= width * 0.9f / measured;
            // The baseline sits at three quarters of the box height, below the icon.
            canvas.DrawText(text, width / 2, height * PointsPerPixel, SKTextAlign.Center, font, paint);
        }
        finally { canvas.RestoreToCount(group); }
    }
}
