/*
 * Turns serialized freehand strokes into scene elements and back. Creation scales slide-relative
 * points by the slide size into pixels, and also scales erase contours when they are marked
 * normalized. It then picks the element bounds: the box computed from the points, unless erase
 * contours exist and usable bounds were passed in. Export merges StrokeProperties with the
 * element's common properties, and the stroke values win on shared keys.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for Stroke element type (freehand drawing).
/// </summary>
public sealed class StrokeElementHandler : IElementTypeHandler
{
    /// <inheritdoc />
    public string TypeName => "stroke";

    /// <summary>
    /// Creates a new SceneElement for a stroke from the given properties and bounds.
    /// Points in serialized properties are in slide-relative coordinates (0-1) and
    /// need conversion to absolute pixels: absolute = slideRelative * (slideWidth, slideHeight).
    /// </summary>
    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        // Delegate to slide-aware method with default slide size (1920x1080)
        return CreateElement(properties, bounds, new Size2D(1920.0, 1080.0), id);
    }

    /// <inheritdoc />
    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, Size2D slideSize, string? id = null)
    {
        var strokeProps = new StrokeProperties();

        // Extract points from serialized format [{x,y},...] and add them as absolute pixels.
        // Points in properties are slide-relative (0-1) - convert to absolute coordinates.
        var remainingProps = properties;
        // Points are taken here rather than by ImportProperties because only this method knows the
        // slide size; for example, (0.5, 0.25) on a 1920x1080 slide becomes (960, 270).
        if (properties.TryGetValue("points", out var pointsObj))
        {
            var pointList = ElementHandlerHelpers.ExtractPoints(pointsObj);
            // If the value can't be read as a point list, the points key stays in the dictionary
            // and is left to ImportProperties.
            if (pointList is not null)
            {
                foreach (var pt in pointList)
                    strokeProps.AddPoint(pt.X * slideSize.Width, pt.Y * slideSize.Height);
                // Remove points from remaining so ImportProperties doesn't see them
                remainingProps = new Dictionary<string, object>(properties);
                // The copy keeps the caller's dictionary unchanged, and that original, still
                // holding points, is later passed to the element's own ImportProperties.
                remainingProps.Remove("points");
            }
        }

        // Apply an explicit color from the properties, if one is provided.
        var colorBytes = ElementHandlerHelpers.GetColorBytes(properties, "color");
        if (colorBytes.HasValue)
        {
            strokeProps.ColorR = colorBytes.Value.R;
            strokeProps.ColorG = colorBytes.Value.G;
            strokeProps.ColorB = colorBytes.Value.B;
            strokeProps.ColorA = colorBytes.Value.A;
        }

        strokeProps.ImportProperties(remainingProps);

        // Erase contours are rescaled only when eraseContourSpace is the string normalized;
        // otherwise they stay as imported.
        if (strokeProps.EraseContourCount > 0
            && properties.TryGetValue("eraseContourSpace", out object? eraseSpace)
            && eraseSpace is "normalized")
        {
            // Empty arrays go in by ref, and CopyEraseContours fills them and reports how many
            // leading coordinates are valid, which is why only that span is used below.
            double[] normalizedContours = [];
            int[] normalizedEnds = [];
            strokeProps.CopyEraseContours(ref normalizedContours, ref normalizedEnds,
                out int normalizedCoordinateCount, out _);
            // Coordinates are interleaved x,y pairs, so even indices scale by width and odd ones
            // by height; (0.1, 0.2) on 1920x1080 becomes (192, 216).
            for (int i = 0; i < normalizedCoordinateCount; i += 2)
            {
                normalizedContours[i] *= slideSize.Width;
                normalizedContours[i + 1] *= slideSize.Height;
            }

            // The old and new boxes are the same unit square at the origin, so the mapping leaves
            // each coordinate where it is; the call hands the current points and the pixel
            // contours back to the stroke.
            strokeProps.TransformPointsFromSnapshot(
                snapshotPoints: strokeProps.Points.ToArray(),
                snapshotEraseContourPoints: normalizedContours.AsSpan(0,
                    normalizedCoordinateCount).ToArray(),
                oldLeft: 0d,
                oldTop: 0d,
                oldWidth: 1d,
                oldHeight: 1d,
                newLeft: 0d,
                newTop: 0d,
                newWidth: 1d,
                newHeight: 1d,
                thickness: strokeProps.Thickness);
        }

        // Passed bounds count only when erase contours exist and the rectangle is finite with
        // positive size, so a zero-width or NaN box falls back to the points.
        bool explicitEraseBounds = strokeProps.EraseContourCount > 0
            && double.IsFinite(bounds.X)
            && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height)
            && bounds.Width > 0
            && bounds.Height > 0;

        // With fewer than two points, or with explicit erase bounds, the passed bounds are kept as
        // given.
        var elementBounds = strokeProps.Points.Length >= 2 && !explicitEraseBounds
            ? strokeProps.ComputeBounds()
            : bounds;

        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), ElementType.Stroke, elementBounds, strokeProps);
        // Gets the full original dictionary, points included, for the element's common properties.
        element.ImportProperties(properties);
        return element;
    }

    /// <inheritdoc />
    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        var result = element.GetProperties<StrokeProperties>().ExportProperties();
        // TryAdd keeps the stroke value when the element export repeats a key.
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    /// <inheritdoc />
    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // Unlike creation, points here go straight to ImportProperties with no slide scaling.
        element.GetProperties<StrokeProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    /// <inheritdoc />
    public bool IsCanvasRendered => true;

    public bool IsErasableByCanvasEraser => true;

    /// <inheritdoc />
    public IDirectCanvasRenderer CreateCanvasRenderer(SceneElement element)
    {
        return new StrokeCanvasRenderer(element);
    }

    /// <inheritdoc />
    public MaterialIconKind Icon => MaterialIconKind.Draw;

    /// <inheritdoc />
    public Color AccentColor => Color.FromRgb(236, 64, 122);

    /// <inheritdoc />
    public IElementProperties CreateDefaultProperties() => new StrokeProperties();

    /// <inheritdoc />
    public ResizeBehavior ResizeBehavior => ResizeBehavior.Points;

    /// <inheritdoc />
    public bool IsContentReady(SceneElement element)
    {
        // Ready only with at least two points, so a stroke with one point or none, or other
        // property types, reports not ready.
        return element.Properties is StrokeProperties strokeProps && strokeProps.PointCount >= 2;
    }
}
