using System;
using System.Collections.Generic;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Handler for geometry element types.
/// Supports Line, Rectangle, Ellipse, Triangle, Diamond, Pentagon, Hexagon, Star, Arrow, and Polygon elements.
/// </summary>
public sealed class GeometricElementHandler : IElementTypeHandler
{
    private readonly ElementType _elementType;

    /// <summary>
    /// Creates a handler for the specified geometry element type.
    /// </summary>
    /// <param name="elementType">The geometry element type this handler manages.</param>
    /// <param name="typeName">The serialization type name (e.g., "line", "rectangle").</param>
    public GeometricElementHandler(ElementType elementType, string typeName)
    {
        _elementType = elementType;
        TypeName = typeName;
    }

    /// <inheritdoc />
    public string TypeName { get; }

    /// <inheritdoc />
    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, string? id = null)
    {
        // Delegate to slide-aware method with default slide size (1920x1080)
        return CreateElement(properties, bounds, new Size2D(1920.0, 1080.0), id);
    }

    /// <inheritdoc />
    public SceneElement CreateElement(Dictionary<string, object> properties, Rect2D bounds, Size2D slideSize, string? id = null)
    {
        var geoProps = new GeometricProperties();
        geoProps.ImportProperties(properties);

        // Compute bounds from endpoint coordinates if available (takes priority over passed bounds)
        // This ensures Undo/Redo properly restores line endpoints for ALL geometry types.
        // Default GeometricProperties have StartX=EndX=StartY=EndY=0, so checking for non-zero
        // distinguishes "endpoints were provided" from "endpoints weren't provided".
        bool hasEndpoints = geoProps.StartX != 0 || geoProps.EndX != 0 || geoProps.StartY != 0 || geoProps.EndY != 0;
        var effectiveBounds = hasEndpoints
            ? geoProps.ComputeBounds(_elementType)
            : bounds;

        // If endpoints produced different bounds from the input bounds,
        // the endpoints are stale (e.g., from a previous duplicated element).
        // Re-compute endpoints from the actual bounds.
        bool boundsDiffer = hasEndpoints && _elementType is ElementType.Rectangle or ElementType.Ellipse;
        // Reconciliation needs usable target bounds: positive size and finite edges. Callout
        // shapes are skipped, so their endpoint-derived bounds stand.
        if (boundsDiffer && !geoProps.HasCallout
            && bounds.Width > 0 && bounds.Height > 0
            && double.IsFinite(bounds.X) && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Right) && double.IsFinite(bounds.Bottom))
        {
            ReconcileShapeEndpoints(geoProps, bounds, effectiveBounds);
            effectiveBounds = bounds;
        }

        // Uses effectiveBounds rather than the passed bounds, so CSS percentage radii follow the
        // endpoint-derived size.
        ApplyCssBorderRadius(geoProps, properties, effectiveBounds);

        var element = new SceneElement(id ?? Guid.NewGuid().ToString(), _elementType, effectiveBounds, geoProps);
        element.ImportProperties(properties);
        return element;
    }

    /// <summary>
    /// Synchronises stale shape endpoints with the authoritative element bounds.
    /// A mismatch greater than the numeric tolerance is evidence that another
    /// representation was intentionally changed, so that representation wins.
    /// </summary>
    private static void ReconcileShapeEndpoints(
        GeometricProperties props,
        Rect2D bounds,
        Rect2D computedBounds)
    {
        // Normalise the endpoints to a box, because Start may lie right of or below End after a
        // flip.
        double left = Math.Min(props.StartX, props.EndX);
        double top = Math.Min(props.StartY, props.EndY);
        double right = Math.Max(props.StartX, props.EndX);
        double bottom = Math.Max(props.StartY, props.EndY);

        // Largest edge gap between the passed bounds and the raw endpoint box, e.g. bounds 0..100
        // against endpoints 10..100 gives 10.
        double normalizedMismatch = Math.Max(
            Math.Max(Math.Abs(bounds.Left - left), Math.Abs(bounds.Top - top)),
            Math.Max(Math.Abs(bounds.Right - right), Math.Abs(bounds.Bottom - bottom)));
        double computedMismatch = Math.Max(
            Math.Max(Math.Abs(bounds.Left - computedBounds.Left),
                Math.Abs(bounds.Top - computedBounds.Top)),
            Math.Max(Math.Abs(bounds.Right - computedBounds.Right),
                Math.Abs(bounds.Bottom - computedBounds.Bottom)));
        // If either representation already agrees within 0.001, nothing is stale and the endpoints
        // are kept as they are.
        if (Math.Min(normalizedMismatch, computedMismatch) < 0.001)
        {
            return;
        }

        // Batch the four assignments so the properties see one combined change rather than four
        // partial ones.
        using var _ = props.BeginBatch();
        // Keep the original direction: a shape drawn right-to-left keeps Start on the right edge
        // after being fitted to the bounds.
        if (props.StartX <= props.EndX)
        {
            props.StartX = bounds.Left;
            props.EndX = bounds.Right;
        }
        else
        {
            props.StartX = bounds.Right;
            props.EndX = bounds.Left;
        }

        if (props.StartY <= props.EndY)
        {
            props.StartY = bounds.Top;
            props.EndY = bounds.Bottom;
        }
        else
        {
            props.StartY = bounds.Bottom;
            props.EndY = bounds.Top;
        }
    }

    private static void ApplyCssBorderRadius(GeometricProperties props,
        Dictionary<string, object> properties, Rect2D bounds)
    {
        // Radii that were already imported take priority over the CSS string; the string is only a
        // fallback.
        if (!props.CornerRadii.IsEmpty)
        {
            return;
        }

        if (!properties.TryGetValue("borderRadius", out object? value)
            || value is not string css
            || !CssCornerRadius.TryParse(css, bounds.Width, bounds.Height, 1,
                out NormalizedCornerRadii radii))
        {
            return;
        }

        props.CornerRadii = radii;
    }

    /// <inheritdoc />
    public Dictionary<string, object> GetProperties(SceneElement element)
    {
        // Geometry properties win on key clashes; TryAdd only fills in element-level keys that the
        // geometry export lacks.
        var result = element.GetProperties<GeometricProperties>().ExportProperties();
        foreach (var kvp in element.ExportProperties())
            result.TryAdd(kvp.Key, kvp.Value);
        return result;
    }

    /// <inheritdoc />
    public void SetProperties(SceneElement element, Dictionary<string, object> properties)
    {
        // Both layers read the same dictionary, so each picks out the keys it knows.
        element.GetProperties<GeometricProperties>().ImportProperties(properties);
        element.ImportProperties(properties);
    }

    /// <inheritdoc />
    public bool IsCanvasRendered => true;

    public bool IsErasableByCanvasEraser => true;

    /// <inheritdoc />
    public IDirectCanvasRenderer CreateCanvasRenderer(SceneElement element)
    {
        return new GeometricCanvasRenderer(element);
    }

    /// <inheritdoc />
    public MaterialIconKind Icon => _elementType switch
    {
        ElementType.Arrow => MaterialIconKind.ArrowRightBold,
        ElementType.Line => MaterialIconKind.VectorLine,
        ElementType.Rectangle => MaterialIconKind.Rectangle,
        ElementType.Ellipse => MaterialIconKind.Circle,
        _ => MaterialIconKind.Shape
    };

    /// <inheritdoc />
    public Color AccentColor => _elementType switch
    {
        ElementType.Arrow => Color.FromRgb(126, 87, 194),
        ElementType.Line => Color.FromRgb(66, 165, 245),
        ElementType.Rectangle => Color.FromRgb(38, 166, 154),
        ElementType.Ellipse => Color.FromRgb(156, 204, 101),
        _ => Color.FromRgb(158, 158, 158)
    };

    /// <inheritdoc />
    public IElementProperties CreateDefaultProperties() => new GeometricProperties();

    /// <inheritdoc />
    public ResizeBehavior ResizeBehavior => ResizeBehavior.Endpoints;
}
