/*
 * Decides whether a scene element must be exported to JPRES as a raster picture instead of a
 * native figure, and renders such an element into a cropped PNG. The predicates share
 * HasUnsupportedGeometry and CanPreserveImageLayout; the latter opens the image file with
 * SkiaSharp and compares its pixel size or aspect ratio with the element bounds. Render draws the
 * element on a transparent 1920x1080 canvas with the renderer matching its property type. It then
 * crops to the box of non-transparent pixels, encodes that as PNG and reports the box as fractions
 * of the canvas. Cancellation is checked between stages and once per scanned pixel row.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Threading;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed record JpresSvgIntrinsicResult(
    string StorageKey,
    int Width,
    int Height,
    bool IsRasterized);

/// <summary>
/// Output of Render; when IsEmpty is true, Bytes hold a 1x1 transparent PNG and Bounds are the
/// element's own bounds scaled to the canvas.
/// </summary>
internal sealed record JpresRasterImage(
    byte[] Bytes,
    ElementBounds Bounds,
    bool IsEmpty);

internal static class JpresVisualFallback
{
    /// <summary>
    /// Element bounds are treated as pixels of this fixed canvas, and Render divides by these sizes
    /// to normalise, so X = 960 becomes 0.5.
    /// </summary>
    private const int CanvasWidth = 1920;
    private const int CanvasHeight = 1080;

    /// <summary>
    /// Strokes always rasterise, geometric figures only with unsupported geometry or no native
    /// figure, and text only with unsupported geometry. Non-GIF images rasterise when they are SVG,
    /// have unsupported geometry or cannot keep their layout. GIFs and other property types never
    /// do. The layout check reads the file and throws if it cannot be opened.
    /// </summary>
    internal static bool RequiresRasterization(SceneElement source, JpresNativeFigure? nativeFigure)
    {
        var unsupportedGeometry = HasUnsupportedGeometry(source);
        return source.Properties switch
        {
            StrokeProperties => true,
            GeometricProperties => unsupportedGeometry || nativeFigure is null,
            TextProperties => unsupportedGeometry,
            ImageProperties image when !IsGif(image.AbsoluteImagePath) =>
                SvgImageDocument.IsSvgPath(image.AbsoluteImagePath) ||
                unsupportedGeometry ||
                !CanPreserveImageLayout(
                    image.AbsoluteImagePath,
                    source.Bounds,
                    image.Stretch,
                    image.EnableImageMap,
                    fillsBounds: false),
            // GIF нельзя растеризовать в PIC без потери анимации до конца.
            _ => false
        };
    }

    /// <summary>
    /// A rotation of 720 or -360 leaves no remainder and counts as unrotated, while 90 does not; a
    /// pivot other than the centre or any clip also counts as unsupported.
    /// </summary>
    internal static bool HasUnsupportedGeometry(SceneElement source) =>
        source.Rotation % 360f != 0f ||
        source.Pivot != ElementTransformGeometry.CenterPivot ||
        !source.Clips.IsEmpty;

    /// <summary>
    /// Only GIF images can report a change. fillsBounds is true here, so stretch mode 1 keeps the
    /// layout at any bounds size.
    /// </summary>
    internal static bool ChangesAnimatedImageLayout(SceneElement source)
    {
        if (source.Properties is not ImageProperties { } image ||
            !IsGif(image.AbsoluteImagePath))
        {
            return false;
        }

        return HasUnsupportedGeometry(source) ||
               !CanPreserveImageLayout(
                image.AbsoluteImagePath,
                source.Bounds,
                image.Stretch,
                image.EnableImageMap,
                fillsBounds: true);
    }

    private static bool IsGif(string? path) => Path.GetExtension(path)
        .Equals(".gif", StringComparison.OrdinalIgnoreCase);

    private static bool CanPreserveImageLayout(
        string path,
        Rect2D bounds,
        int stretch,
        bool imageMap,
        bool fillsBounds)
    {
        // An unreadable file throws instead of yielding false, which aborts the whole check.
        using var codec = SKCodec.Create(path)
                          ?? throw new InvalidDataException(
                              "Не удалось прочитать изображение при экспорте JPRES.");
        // Image maps and any non-top-left encoded orientation never keep the layout. Stretch 0
        // needs an exact size match within 0.001, for example 200x100 bounds for a 200x100 image.
        // Other modes need the same aspect ratio, tested by cross-multiplication: 400x200 bounds
        // for that image give 400*100 - 200*200 = 0.
        var preserved = !imageMap &&
                        codec.EncodedOrigin == SKEncodedOrigin.TopLeft &&
                        ((fillsBounds && stretch == 1)
                         || stretch switch
                         {
                             0 =>
                                 Math.Abs(bounds.Width - codec.Info.Width) < 0.001 &&
                                 Math.Abs(bounds.Height - codec.Info.Height) < 0.001,
                             _ => Math.Abs(
                                      bounds.Width * codec.Info.Height -
                                      bounds.Height * codec.Info.Width) < 0.001
                         });
        // GIFs and failed layouts return here without a full decode.
        if (!preserved || IsGif(path))
        {
            return preserved;
        }

        // The full decode only proves the non-GIF pixel data is readable; failure throws, and the
        // bitmap is discarded.
        using var decoded = SKBitmap.Decode(codec)
                            ?? throw new InvalidDataException(
                                "Не удалось декодировать изображение при экспорте JPRES.");
        return true;
    }

    internal static JpresRasterImage Render(SceneElement source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var bounds = source.Bounds;
        // Coordinates are later cast to float for the canvas, so non-finite values or values
        // beyond float range are rejected first.
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
            !float.IsFinite(source.Rotation) ||
            Math.Abs(bounds.X) > float.MaxValue || Math.Abs(bounds.Y) > float.MaxValue ||
            Math.Abs(bounds.Width) > float.MaxValue ||
            Math.Abs(bounds.Height) > float.MaxValue)
        {
            throw new InvalidDataException(
                $"Некорректная геометрия объекта {source.Id} при экспорте JPRES.");
        }

        // A raster image file must open before a renderer is built; SVG paths skip this probe.
        if (source.Properties is ImageProperties sourceImage &&
            !SvgImageDocument.IsSvgPath(sourceImage.AbsoluteImagePath))
        {
            using var codec = SKCodec.Create(sourceImage.AbsoluteImagePath);
            if (codec is null)
            {
                throw new InvalidDataException(
                    $"Не удалось прочитать изображение объекта {source.Id} при экспорте JPRES.");
            }
        }

        using IDirectCanvasRenderer renderer = source.Properties switch
        {
            StrokeProperties => new StrokeCanvasRenderer(source),
            GeometricProperties => new GeometricCanvasRenderer(source),
            TextProperties => new TextCanvasRenderer(source),
            ImageProperties => new ImageCanvasRenderer(source),
            _ => throw new InvalidOperationException(
                $"Нет рендерера снимка объекта {source.Id}.")
        };
        using var snapshot = new SKBitmap(
            CanvasWidth,
            CanvasHeight,
            SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using (var clipCache = new ElementClipGeometryCache())
        using (var canvas = new SKCanvas(snapshot))
        {
            canvas.Clear(SKColors.Transparent);
            // The image source pixel sizes are checked only after this layout step; zero or
            // negative sizes abort the export.
            renderer.UpdateLayout(default);
            if (source.Properties is ImageProperties image &&
                (image.SourcePixelWidth <= 0 || image.SourcePixelHeight <= 0))
            {
                throw new InvalidDataException(
                    $"Не удалось декодировать изображение объекта {source.Id} при экспорте JPRES.");
            }
            ct.ThrowIfCancellationRequested();
            // The clips and rotation are applied at unit scale, and the returned position is where
            // the renderer, which draws from its own origin, is translated to.
            var pose = clipCache.ApplyElementPose(
                canvas,
                source.Clips,
                bounds,
                source.Pivot,
                source.Rotation,
                1d,
                1d);
            canvas.Translate((float)pose.X, (float)pose.Y);
            renderer.DrawOnCanvas(canvas, 1f, default);
            canvas.Flush();
        }

        var visible = VisibleBounds(snapshot, ct);
        var empty = visible.Width == 0 || visible.Height == 0;
        // An empty result still gets a 1x1 transparent bitmap, so the PNG bytes are never empty.
        using var cropped = empty
            ? new SKBitmap(1, 1, SKColorType.Bgra8888, SKAlphaType.Premul)
            : new SKBitmap(
                visible.Width,
                visible.Height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);
        if (empty)
        {
            cropped.Erase(SKColors.Transparent);
        }
        else if (!snapshot.ExtractSubset(cropped, visible))
        {
            throw new InvalidOperationException(
                "Не удалось обрезать снимок объекта JPRES.");
        }

        ct.ThrowIfCancellationRequested();
        using var data = cropped.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException(
                             "Не удалось создать PNG объекта JPRES.");
        var bytes = data.ToArray();
        // Visible bounds are normalised: a box at 480,270 sized 960x540 gives 0.25, 0.25, 0.5,
        // 0.5. An empty snapshot falls back to the element's own bounds, so its position survives
        // even if it lay off the canvas.
        var elementBounds = empty
            ? new ElementBounds(
                bounds.X / CanvasWidth,
                bounds.Y / CanvasHeight,
                bounds.Width / CanvasWidth,
                bounds.Height / CanvasHeight,
                0d)
            : new ElementBounds(
                visible.Left / (double)CanvasWidth,
                visible.Top / (double)CanvasHeight,
                visible.Width / (double)CanvasWidth,
                visible.Height / (double)CanvasHeight,
                0d);
        ct.ThrowIfCancellationRequested();
        return new JpresRasterImage(bytes, elementBounds, empty);
    }

    /// <summary>
    /// Reads the alpha byte at offset 3 of each 4-byte pixel, stepping rows by RowBytes, which may
    /// exceed Width * 4. Right and bottom are returned exclusive: hits at x 10 to 19 give left 10,
    /// right 20 and width 10.
    /// </summary>
    private static SKRectI VisibleBounds(SKBitmap bitmap, CancellationToken ct)
    {
        var pixels = bitmap.GetPixelSpan();
        var left = bitmap.Width;
        var top = bitmap.Height;
        // These -1 starts, against left and top starting at the size, make right < left exactly
        // when no pixel had nonzero alpha.
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < bitmap.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (var x = 0; x < bitmap.Width; x++)
            {
                var alpha = pixels[(y * bitmap.RowBytes) + (x * 4) + 3];
                if (alpha == 0)
                {
                    continue;
                }

                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }

        return right < left
            ? SKRectI.Empty
            : new SKRectI(left, top, right + 1, bottom + 1);
    }
}
