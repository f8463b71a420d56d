/*
 * Creates one line, arrow or shape per press-drag-release from a single pointer. The press builds
 * a zero-length element from the current drawing settings and gives it to a creation scope opened
 * on the canvas. Moves reshape its end point, with Shift snapping the angle or forcing a square.
 * Release commits and selects the element if the final end point is more than MinDistance from the
 * start, and cancels it otherwise. The first pointer to press owns the gesture, and other pointers
 * are ignored until it releases; deactivation cancels any open scope.
 */
using System;
using Avalonia;
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>Click-drag tool that creates a geometric shape or line on the scene.</summary>
internal sealed class GeometricToolState(SceneCanvas canvas, InkTool shapeType) :
    ToolStateBase(canvas), ISinglePointerCreationTool
{
    private readonly InkTool _shapeType = shapeType;
    private Point    _startPoint;
    private SceneElement? _element;
    private IElementCreationScope? _creationScope;
    /// <summary>
    /// Identifies the pointer that owns the gesture. It is null when no gesture is running or when
    /// the canvas refused the creation.
    /// </summary>
    private int? _activePointerId;
    /// <summary>
    /// Compared with the straight press-to-end distance using a strict greater-than, so a drag of
    /// (3, 4) is exactly 5 and is cancelled.
    /// </summary>
    private const double MinDistance = 5; // canvas pixels to create an element
    public int? ActivePointerId => _activePointerId;

    /// <summary>
    /// Line and Arrow both become ElementType.Line; every other tool becomes Shape.
    /// </summary>
    internal static ElementType GetCanonicalElementType(InkTool shapeType)
        => shapeType is InkTool.Line or InkTool.Arrow
            ? ElementType.Line
            : ElementType.Shape;

    internal static GeometricProperties CreateInitialProperties(
        InkTool shapeType,
        DrawingSettings settings,
        Point2D start,
        Size2D sceneSize)
    {
        // Start and end begin at the same point, so the element has zero length until the first
        // move.
        var properties = new GeometricProperties
        {
            ColorR = settings.ColorR,
            ColorG = settings.ColorG,
            ColorB = settings.ColorB,
            ColorA = settings.AlphaByte,
            Thickness = settings.ThicknessFloat,
            StartX = start.X,
            StartY = start.Y,
            EndX = start.X,
            EndY = start.Y,
        };

        if (shapeType is InkTool.Line or InkTool.Arrow)
        {
            properties.LineStyle = settings.LineStyle;
            properties.LineOutlineColorHex = settings.LineOutlineColorHex;
            properties.LineOutlineThickness = (float)settings.LineOutlineThickness;
            properties.LineRouting = settings.LineRouting;
            properties.Roughness = settings.LineRoughness;
            properties.StartEnding = settings.StartEnding;
            // A non-None end ending from settings wins. Otherwise the Arrow tool gets an arrow
            // head and the Line tool gets none.
            properties.EndEnding = settings.EndEnding != GeometricLineEnding.None
                ? settings.EndEnding
                : shapeType == InkTool.Arrow
                    ? GeometricLineEnding.Arrow
                    : GeometricLineEnding.None;
            properties.CalloutAnchor = settings.CalloutAnchor;
            properties.StartCalloutText = settings.StartCalloutText;
            properties.EndCalloutText = settings.EndCalloutText;
            properties.CalloutFontFamily = settings.CalloutFontFamily;
            properties.CalloutFontSize = (float)settings.CalloutFontSize;
            // Bold maps to weight 700, otherwise 400.
            properties.CalloutFontWeight = settings.CalloutIsBold ? 700 : 400;
            properties.CalloutColorR = settings.CalloutColorR;
            properties.CalloutColorG = settings.CalloutColorG;
            properties.CalloutColorB = settings.CalloutColorB;
            properties.CalloutColorA = settings.CalloutColorA;
            if (properties.HasCallout)
            {
                // Callout size is a fraction of the scene: a 1000 x 500 scene gives 180 x 30. A
                // zero, negative or non-finite dimension falls back to 1, and neither value drops
                // below 1.
                properties.CalloutWidth = double.IsFinite(sceneSize.Width) && sceneSize.Width > 0
                    ? Math.Max(1, sceneSize.Width * 0.18)
                    : 1;
                properties.CalloutHeight = double.IsFinite(sceneSize.Height) && sceneSize.Height > 0
                    ? Math.Max(1, sceneSize.Height * 0.06)
                    : 1;
            }
        }
        else
        {
            properties.Roughness = settings.ShapeRoughness;
            // The Ellipse tool always yields an ellipse; other shape tools use the kind from
            // settings.
            properties.ShapeKind = shapeType == InkTool.Ellipse
                ? GeometricShapeKind.Ellipse
                : settings.ShapeKind;
            if (properties.ShapeKind == GeometricShapeKind.RoundedRectangle)
                properties.CornerRadius = 0.22;
            if (settings.ShapeHasFill)
            {
                properties.FillR = settings.FillR;
                properties.FillG = settings.FillG;
                properties.FillB = settings.FillB;
                // Fill alpha reuses the stroke alpha byte.
                properties.FillA = settings.AlphaByte;
            }
        }
        return properties;
    }

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        // A press from a second pointer during a gesture is ignored.
        if (_activePointerId is not null) return;
        _activePointerId = e.Pointer.Id;
        Canvas._selection.Clear();
        _startPoint = pos;

        var cfg = Canvas.DrawingSettings;
        // Without a scene the size is 0 x 0, which sends any callout to the fallback size of 1.
        Size2D sceneSize = Canvas.Scene?.Metadata.Size ?? new Size2D(0, 0);
        var props = CreateInitialProperties(
            _shapeType,
            cfg,
            new Point2D(pos.X, pos.Y),
            sceneSize);

        var bounds = props.ComputeBounds(ElementType.Line);
        _element = new SceneElement(Guid.NewGuid().ToString(), GetCanonicalElementType(_shapeType), bounds, props);
        _creationScope = Canvas.BeginElementCreation(_element);
        // When the canvas gives no scope, the gesture is abandoned and the pointer ID is cleared,
        // so a later press can start fresh.
        if (_creationScope is null)
        {
            _element = null;
            _activePointerId = null;
        }
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        // Only the owning pointer can reshape the element.
        if (_element is null || _activePointerId != e.Pointer.Id) return;
        UpdateGeometry(pos, e.KeyModifiers);
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        if (_element is null || _activePointerId != e.Pointer.Id) return;
        // The length check uses the constrained end point, so it matches what was drawn rather
        // than the raw pointer position.
        var finalPosition = UpdateGeometry(pos, e.KeyModifiers);

        double dx = finalPosition.X - _startPoint.X, dy = finalPosition.Y - _startPoint.Y;
        bool createdMeaningfulElement = Math.Sqrt(dx * dx + dy * dy) > MinDistance;
        var element = _element;
        if (createdMeaningfulElement)
        {
            _creationScope?.Commit();
            // Selection changes only for committed elements.
            Canvas.SetSelectedElements([element]);
        }
        else
        {
            _creationScope?.Cancel();
        }
        _creationScope?.Dispose();
        _creationScope = null;
        _element = null;
        _activePointerId = null;
    }

    private Point UpdateGeometry(Point position, KeyModifiers modifiers)
    {
        // Lines and arrows snap their angle; shapes snap to a square.
        Point end = _shapeType is InkTool.Line or InkTool.Arrow
            ? ConstrainLineEndpoint(_startPoint, position, modifiers)
            : ConstrainSquareEndpoint(_startPoint, position, modifiers);
        var props = _element!.GetProperties<GeometricProperties>();
        props.TransformEndpoints(_startPoint.X, _startPoint.Y, end.X, end.Y);
        if (_shapeType is InkTool.Line or InkTool.Arrow
            && props.LineRouting == GeometricLineRouting.Curve)
        {
            var defaultControl = GeometricProperties.CalculateDefaultCurveControl(
                _startPoint.X, _startPoint.Y, end.X, end.Y);
            // With curved routing, the control point is recomputed from the current ends on every
            // update, so it follows the drag.
            props.SetCurveControlPointSilently(defaultControl.X, defaultControl.Y);
        }
        // Bounds are refreshed after the endpoints move, so hit tests and redraws see the new
        // extent.
        _element.Bounds = props.ComputeBounds(_element.Type);
        Canvas.MarkMutationOccurred();
        Canvas.InvalidateVisual();
        return end;
    }

    internal static Point ConstrainSquareEndpoint(
        Point start,
        Point end,
        KeyModifiers modifiers,
        double minimumSide = 0)
    {
        if (!modifiers.HasFlag(KeyModifiers.Shift))
            return end;

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // The side is the larger of |dx| and |dy|, but at least minimumSide, and each sign of the
        // drag is kept. For example, start (0,0) and end (-30,10) with Shift give (-30,30).
        double side = Math.Max(minimumSide, Math.Max(Math.Abs(dx), Math.Abs(dy)));
        return new Point(
            start.X + (dx < 0 ? -side : side),
            start.Y + (dy < 0 ? -side : side));
    }

    internal static Point ConstrainLineEndpoint(
        Point start,
        Point end,
        KeyModifiers modifiers)
    {
        if (!modifiers.HasFlag(KeyModifiers.Shift))
            return end;

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Small-drag guard: skip angle snapping until the pointer has actually
        // moved, otherwise a tiny drag snaps at atan2(0, 0).
        if (length < double.Epsilon)
            return end;

        const double step = Math.PI / 4d;
        // Rounds the angle to the nearest 45° and keeps the drag length. For example, a drag of
        // (10,4) has an angle of about 0.38 rad, which rounds to 0, giving an end point 10.77
        // along the x axis.
        double angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        return new Point(
            start.X + length * Math.Cos(angle),
            start.Y + length * Math.Sin(angle));
    }

    public override void OnDeactivated()
    {
        // Cancels rather than commits, so a gesture cut off by a tool switch leaves no element.
        _creationScope?.Cancel();
        _creationScope?.Dispose();
        _creationScope = null;
        _element = null;
        _activePointerId = null;
    }
}
