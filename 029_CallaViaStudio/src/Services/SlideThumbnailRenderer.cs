/*
 * Renders a scene into an offscreen Skia image for a slide thumbnail, and computes a 64-bit
 * fingerprint of the scene's drawable state so a caller can tell whether a thumbnail needs
 * redrawing. Both entry points share a caller-owned dictionary of per-element canvas renderers.
 * ComputeFingerprint creates missing renderers and evicts those whose elements are gone;
 * RenderToSKImage reuses them or creates them while drawing. Elements draw in ascending z-order:
 * canvas-rendered types draw through their renderer, while textures and all other types get a
 * colored placeholder box with an icon. The caller also passes scratch lists, which are cleared
 * inside, so calls do not allocate new lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Material.Icons;
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
namespace CallaVia.Studio.Services;
/// <summary>
/// Pure renderer: Scene → SKImage for slide thumbnails.
/// Isolated from Avalonia UI dependencies for testability.
/// </summary>
internal static class SlideThumbnailRenderer
{
    /// <summary>
    /// Cleared into the surface when the scene has no background color of its own.
    /// </summary>
    internal static readonly SKColor BgColor = new(32, 32, 32);

    /// <summary>
    /// Seed for the fingerprint hash and the multiplier that Mix applies after each xor.
    /// </summary>
    private const long FnvOffset = 1469598103934665603L;
    private const long FnvPrime = 0x100000001b3;

    /// <summary>
    /// Placeholder fills are picked by hashing the element id, so one element keeps the same color
    /// across re-renders.
    /// </summary>
    private static readonly SKColor[] PlaceholderPalette =
    [
        new(0xAE, 0x7F, 0x84), // eggplant   #AE7F84
        new(0xB5, 0x91, 0x74), // clay       #B59174
        new(0xAD, 0xA4, 0x77), // wheat      #ADA477
        new(0x81, 0xA2, 0x84), // sage       #81A284
        new(0x78, 0x9F, 0xAB), // sky        #789FAB
        new(0x85, 0x8F, 0xB3), // denim      #858FB3
        new(0x9F, 0x85, 0xAE), // orchid     #9F85AE
    ];
    private static readonly SKColor PlaceholderBorderColor = new(0x38, 0x38, 0x38);
    private static readonly SKColor PlaceholderLabelColor = new(0x26, 0x26, 0x26);
    /// <summary>
    /// Held as a static delegate so each sort does not allocate a new lambda. List.Sort is
    /// unstable, so elements with equal ZIndex have no guaranteed relative order.
    /// </summary>
    private static readonly Comparison<SceneElement> ZIndexComparer =
        (a, b) => a.ZIndex.CompareTo(b.ZIndex);

    /// <summary>
    /// Created lazily, only when the first placeholder is needed in a render, and disposed when
    /// that render ends. Parsed icon paths are cached per icon kind for the length of the render.
    /// </summary>
    private sealed class PlaceholderPaints : IDisposable
    {
        /// <summary>
        /// In Skia a stroke width of 0 draws a hairline, so the border stays one device pixel wide
        /// however far the thumbnail canvas is scaled down.
        /// </summary>
        public readonly SKPaint Fill = new() { Style = SKPaintStyle.Fill, IsAntialias = true };
        public readonly SKPaint Border = new()
        {
            Style = SKPaintStyle.Stroke,
            Color = PlaceholderBorderColor,
            StrokeWidth = 0,
            IsAntialias = true,
        };
        public readonly SKPaint Label = new()
        {
            Style = SKPaintStyle.Fill,
            Color = PlaceholderLabelColor,
            IsAntialias = true,
        };
        /// <summary>
        /// Only its alpha is used, as the layer paint for translucent placeholders.
        /// </summary>
        public readonly SKPaint Opacity = new();
        private readonly Dictionary<MaterialIconKind, SKPath?> _icons = [];

        /// <summary>
        /// Centers the icon in rect and scales it so its longest side is half the rect's shorter
        /// side. For example, a 200x100 rect and a 24x24 path give a scale of 100*0.5/24 ≈ 2.08, so
        /// the icon is drawn about 50 units wide.
        /// </summary>
        public void DrawIcon(SKCanvas canvas, SKRect rect, MaterialIconKind kind)
        {
            if (!_icons.TryGetValue(kind, out var path))
            {
                path = SKPath.ParseSvgPathData(MaterialIconDataProvider.GetData(kind));
                // Data that fails to parse is not cached, so parsing is tried again on the next
                // call for that kind.
                if (path is null)
                    return;
                _icons.Add(kind, path);
            }

            var bounds = path.Bounds;
            var longestSide = MathF.Max(bounds.Width, bounds.Height);
            // A zero-size path would make the scale divide by zero, so nothing is drawn.
            if (longestSide <= 0)
                return;

            var scale = MathF.Min(rect.Width, rect.Height) * 0.5f / longestSide;
            // Restores the canvas matrix on exit, so the translate and scale below do not leak
            // into later drawing.
            using var _ = new SKAutoCanvasRestore(canvas);
            canvas.Translate(
                rect.MidX - bounds.MidX * scale,
                rect.MidY - bounds.MidY * scale);
            canvas.Scale(scale);
            canvas.DrawPath(path, Label);
        }

        public void Dispose()
        {
            Fill.Dispose();
            Border.Dispose();
            Label.Dispose();
            Opacity.Dispose();
            foreach (var path in _icons.Values)
                path?.Dispose();
        }
    }

    /// <summary>
    /// Folds the scene size, background, element count and per-element fields into one hash.
    /// Doubles and floats are mixed by their bit patterns, so any change to them changes the input.
    /// Mix depends on order, so reordering elements also changes the result. As a side effect, this
    /// creates missing renderers and disposes those of removed elements.
    /// </summary>
    internal static long ComputeFingerprint(
        Scene scene,
        Dictionary<SceneElement, IDirectCanvasRenderer> renderers,
        List<SceneElement> evictScratch)
    {
        var elements = scene.Elements;

        long h = FnvOffset;
        Mix(ref h, elements.Count);
        Mix(ref h, (long)scene.Metadata.Size.Width);
        Mix(ref h, (long)scene.Metadata.Size.Height);
        // string.GetHashCode is randomized per process in .NET, so fingerprints can only be
        // compared within one run.
        Mix(ref h, scene.Metadata.BackgroundResource?.ToString()?.GetHashCode() ?? 0);
        Mix(ref h, scene.Metadata.BackgroundColor?.GetHashCode() ?? 0);
        for (var i = 0; i < elements.Count; i++)
        {
            var e = elements[i];
            Mix(ref h, e.Id?.GetHashCode() ?? 0);
            Mix(ref h, (int)e.Type);
            Mix(ref h, e.ZIndex);
            Mix(ref h, e.IsVisible ? 1 : 0);
            if (e.Properties is BrowserProperties browserProperties)
                Mix(ref h, browserProperties.IsMap ? 1 : 0);
            Mix(ref h, BitConverter.DoubleToInt64Bits((double)e.Opacity));
            Mix(ref h, BitConverter.SingleToInt32Bits(e.Rotation));
            Mix(ref h, BitConverter.DoubleToInt64Bits(e.Pivot.X));
            Mix(ref h, BitConverter.DoubleToInt64Bits(e.Pivot.Y));
            Mix(ref h, StringComparer.Ordinal.GetHashCode(e.Clips.CanonicalJson));
            var b = e.Bounds;
            Mix(ref h, BitConverter.DoubleToInt64Bits(b.X));
            Mix(ref h, BitConverter.DoubleToInt64Bits(b.Y));
            Mix(ref h, BitConverter.DoubleToInt64Bits(b.Width));
            Mix(ref h, BitConverter.DoubleToInt64Bits(b.Height));
            if (ElementTypeRegistry.Instance.IsCanvasRendered(e.Type))
            {
                IDirectCanvasRenderer thumbRenderer;
                if (!renderers.TryGetValue(e, out thumbRenderer!))
                {
                    thumbRenderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(e)!;
                    renderers[e] = thumbRenderer;
                }
                // Image renderers and renderers with an owner-independent content key contribute
                // the hash of that key; all other renderers contribute their RenderVersion
                // counter.
                Mix(ref h, thumbRenderer is ImageCanvasRenderer ||
                    thumbRenderer.HasOwnerIndependentContentKey
                        ? thumbRenderer.GetContentKey(SceneItemRenderContext.NoAnimation).GetHashCode()
                        : thumbRenderer.RenderVersion);
                // Mixing the PDF raster status changes the fingerprint once rasterization
                // progresses, which prompts a redraw.
                if (thumbRenderer is ImageCanvasRenderer imageRenderer)
                    Mix(ref h, imageRenderer.PdfRasterStatus);
            }
        }
        // Evict renderers of removed elements; the caller passes a scratch buffer
        // that is reused across calls.
        if (renderers.Count > elements.Count)
        {
            // Only entered when there are more renderers than elements. Stale keys are collected
            // first because removing from a Dictionary while enumerating it throws. Each key is
            // looked up by reference with a linear search.
            evictScratch.Clear();
            foreach (var kvp in renderers)
            {
                var found = false;
                for (var i = 0; i < elements.Count; i++)
                {
                    if (ReferenceEquals(elements[i], kvp.Key))
                    { found = true; break; }
                }
                if (!found)
                    evictScratch.Add(kvp.Key);
            }
            for (var i = 0; i < evictScratch.Count; i++)
            {
                // Evicted renderers are disposed here, because the dictionary holds the only
                // reference this code keeps.
                if (renderers.Remove(evictScratch[i], out var removed))
                    removed.Dispose();
            }
        }
        return h;
    }

    /// <summary>
    /// Draws the scene into a w×h BGRA premultiplied surface and returns a snapshot. It returns
    /// null if the surface cannot be created. Passing waitForPdfRaster lets PDF-backed image and
    /// text renderers finish rasterizing before they draw.
    /// </summary>
    internal static SKImage? RenderToSKImage(
        Scene scene, int w, int h,
        Dictionary<SceneElement, IDirectCanvasRenderer> renderers,
        List<SceneElement> sortScratch,
        CancellationToken cancellationToken = default,
        bool waitForPdfRaster = false)
    {
        using var surface = SKSurface.Create(
            new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null) return null;

        var canvas = surface.Canvas;

        var bg = scene.Metadata.BackgroundColor;
        if (bg is { } c)
        {
            canvas.Clear(new SKColor(c.R, c.G, c.B, c.A));
        }
        else
        {
            canvas.Clear(BgColor);
        }

        // A non-positive scene size falls back to 1920x1080, so the scale below never divides by
        // zero.
        var renderW = scene.Metadata.Size.Width > 0 ? scene.Metadata.Size.Width : 1920;
        var renderH = scene.Metadata.Size.Height > 0 ? scene.Metadata.Size.Height : 1080;
        var scaleX = (float)(w / renderW);
        var scaleY = (float)(h / renderH);
        canvas.Scale(scaleX, scaleY);
        // The larger axis scale is used, so rasters sized from it are not undersampled on either
        // axis.
        var outputPixelScale = Math.Max(scaleX, scaleY);

        // Sort by z-index (caller-owned scratch buffer, cleared and refilled per call).
        sortScratch.Clear();
        var elements = scene.Elements;
        for (var i = 0; i < elements.Count; i++)
            sortScratch.Add(elements[i]);
        sortScratch.Sort(ZIndexComparer);

        var animationFrame = SceneItemRenderContext.NoAnimation;
        // Disposed on return, so cached clip geometry lives only for this render.
        using var clipGeometryCache = new ElementClipGeometryCache();
        PlaceholderPaints? placeholder = null;
        try
        {
            for (var i = 0; i < sortScratch.Count; i++)
            {
                // Checked once per element. On cancellation the exception unwinds through the
                // finally blocks, and the surface is disposed by its using statement.
                cancellationToken.ThrowIfCancellationRequested();
                var element = sortScratch[i];
                if (!element.IsVisible || element.Opacity <= 0) continue;

                var bounds = element.Bounds;
                var x = (float)bounds.X;
                var y = (float)bounds.Y;

                // Canvas-rendered elements draw through their renderer; texture
                // elements and all other types get a placeholder.
                if (element.Type != ElementType.Texture &&
                    ElementTypeRegistry.Instance.IsCanvasRendered(element.Type))
                {
                    IDirectCanvasRenderer renderer;
                    if (!renderers.TryGetValue(element, out renderer!))
                    {
                        renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element)!;
                        renderers[element] = renderer;
                    }
                    if (renderer is IOutputScaledRaster outputScaled)
                        outputScaled.SetOutputPixelScale(outputPixelScale, cancellationToken);
                    // Stroke renderers also receive the element's origin for their layout.
                    if (renderer is StrokeCanvasRenderer thumbStrokeRenderer)
                        thumbStrokeRenderer.UpdateLayout(animationFrame, x, y);
                    else
                        renderer.UpdateLayout(animationFrame);

                    // RestoreToCount unwinds every save made by the pose or the renderer, not just
                    // one.
                    var save = canvas.Save();
                    try
                    {
                        var renderBounds = clipGeometryCache.ApplyElementPose(
                            canvas,
                            element.Clips,
                            bounds,
                            element.Pivot,
                            element.Rotation,
                            scaleX,
                            scaleY);
                        // Moves the origin to the posed element's top-left, so the renderer draws
                        // in element-local coordinates.
                        canvas.Translate((float)renderBounds.X, (float)renderBounds.Y);
                        // Rasters are prepared against the final total matrix, so their resolution
                        // matches the device pixels they will cover.
                        if (renderer is ImageCanvasRenderer imageRenderer)
                            imageRenderer.PreparePdfRaster(
                                canvas.TotalMatrix,
                                cancellationToken,
                                waitForPdfRaster);
                        if (renderer is TextCanvasRenderer textRenderer)
                            textRenderer.PreparePdfRaster(
                                canvas.TotalMatrix,
                                cancellationToken,
                                waitForPdfRaster);
                        renderer.DrawOnCanvas(canvas, element.Opacity, animationFrame);
                    }
                    finally
                    {
                        canvas.RestoreToCount(save);
                    }
                }
                else
                {
                    // Placeholder for unsupported types.
                    var w2 = (float)bounds.Width;
                    var h2 = (float)bounds.Height;
                    // Placeholders with zero or negative width or height are skipped.
                    if (w2 > 0 && h2 > 0)
                    {
                        placeholder ??= new PlaceholderPaints();
                        var save = canvas.Save();
                        try
                        {
                            var renderBounds = clipGeometryCache.ApplyElementPose(
                                canvas,
                                element.Clips,
                                bounds,
                                element.Pivot,
                                element.Rotation,
                                scaleX,
                                scaleY);
                            var rect = new SKRect(
                                (float)renderBounds.X,
                                (float)renderBounds.Y,
                                (float)renderBounds.Right,
                                (float)renderBounds.Bottom);
                            if (element.Opacity < 1f)
                            {
                                placeholder.Opacity.Color = SKColors.White
                                    .WithAlpha((byte)(element.Opacity * 255));
                                // Draws the placeholder through a translucent layer, so fill,
                                // border and icon fade together. Opacity 0.5 gives alpha 127. The
                                // layer is popped by RestoreToCount.
                                canvas.SaveLayer(rect, placeholder.Opacity);
                            }
                            placeholder.Fill.Color = GetPlaceholderColor(element.Id);
                            canvas.DrawRect(rect, placeholder.Fill);
                            canvas.DrawRect(rect, placeholder.Border);

                            // Browser elements that are maps get the map icon instead of their
                            // type's icon.
                            var iconKind = element.Properties is BrowserProperties brw && brw.IsMap
                                ? MaterialIconKind.Map
                                : ElementTypeRegistry.Instance.GetIcon(element.Type);
                            placeholder.DrawIcon(canvas, rect, iconKind);
                        }
                        finally
                        {
                            canvas.RestoreToCount(save);
                        }
                    }
                }
            }
        }
        finally
        {
            // Also clears the scratch list, so it holds no element references between calls.
            placeholder?.Dispose();
            sortScratch.Clear();
        }

        // The snapshot is an image that stays valid after the surface is disposed by its using
        // statement.
        surface.Flush();
        return surface.Snapshot();
    }

    /// <summary>
    /// Uses 32-bit FNV-1a over the id's UTF-16 chars, reduced modulo the palette size. A null id
    /// keeps the seed 2166136261; 2166136261 % 7 = 2, which picks wheat.
    /// </summary>
    private static SKColor GetPlaceholderColor(string? id)
    {
        unchecked
        {
            var hash = 2166136261u;
            if (id is { } value)
            {
                foreach (var c in value)
                    hash = (hash ^ c) * 16777619u;
            }

            return PlaceholderPalette[hash % PlaceholderPalette.Length];
        }
    }

    /// <summary>
    /// Xors the value into h and then multiplies by the prime, so each value mixed in affects all
    /// later results.
    /// </summary>
    private static void Mix(ref long h, long v)
    {
        h = (h ^ v) * FnvPrime;
    }
}
