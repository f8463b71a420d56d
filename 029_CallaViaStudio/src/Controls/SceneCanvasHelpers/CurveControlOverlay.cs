/*
 * Gives the single selected line or pipe draggable handles for its start point, end point and,
 * when it is curved, its curve control point. Render and every pointer handler first check the
 * selection through TryGetEditableElement, and HitTestHandle maps a press position to a handle. A
 * press opens a property operation scope and captures the pointer, moves write the new coordinates
 * straight into the element's geometric properties, and a release or cancel ends the scope. The
 * dragged element, the handle and the scope are shared state that exists only between a press and
 * the matching release or cancel.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Interactive control for editable straight and Bezier line endpoints.
/// The Bezier handle edits the line's curve control point.
/// </summary>
public sealed class CurveControlOverlay : ICanvasOverlay
{
    /// <summary>
    /// The hit tolerance is larger than the drawn radius, so a press up to 16 units from a handle's
    /// centre grabs it even though the circle is drawn only 7 units wide.
    /// </summary>
    private const double HandleRadius = 7;
    private const double HandleHitTolerance = 16;

    private static readonly Pen s_guidePen = new(
        new SolidColorBrush(Color.FromArgb(190, 139, 123, 247)),
        1,
        new DashStyle([3, 3], 0));

    private static readonly Pen s_handlePen = new(
        new SolidColorBrush(Color.FromArgb(255, 139, 123, 247)),
        2);

    private static readonly IBrush s_handleBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

    private readonly SceneSelectionManager _selection;
    private readonly Func<Scene> _sceneAccessor;
    private readonly Func<ISceneOperationScopes> _scopesAccessor;
    private readonly Action _invalidate;
    private OverlayManager? _overlayManager;
    private SceneElement? _draggedElement;
    /// <summary>
    /// Owned by this overlay from a successful press until release or cancel; it is null at every
    /// other time.
    /// </summary>
    private ISceneOperationScope? _curveScope;
    private LineHandle _draggedHandle;

    public bool IsActive { get; set; } = true;
    public int ZOrder => 250;

    public CurveControlOverlay(
        SceneSelectionManager selection,
        Func<Scene> sceneAccessor,
        Func<ISceneOperationScopes> scopesAccessor,
        Action invalidate)
    {
        _selection = selection;
        _sceneAccessor = sceneAccessor;
        _scopesAccessor = scopesAccessor;
        _invalidate = invalidate;
    }

    public void SetOverlayManager(OverlayManager overlayManager)
    {
        _overlayManager = overlayManager;
    }

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        // Nothing is drawn unless exactly one unlocked, unrotated line or pipe with geometric
        // properties is selected.
        if (!TryGetEditableElement(out var element, out var properties)) return;

        var start = new Point(properties.StartX, properties.StartY);
        var end = new Point(properties.EndX, properties.EndY);
        // The control handle and its dashed guides to both endpoints appear only for curved
        // routing, which matches the hit test.
        if (properties.LineRouting == GeometricLineRouting.Curved)
        {
            var control = properties.CurveControlPoint;
            var curveHandle = new Point(control.X, control.Y);
            ctx.DrawLine(s_guidePen, start, curveHandle);
            ctx.DrawLine(s_guidePen, curveHandle, end);
            ctx.DrawEllipse(s_handleBrush, s_handlePen, curveHandle, HandleRadius, HandleRadius);
        }

        ctx.DrawEllipse(s_handleBrush, s_handlePen, start, HandleRadius, HandleRadius);
        ctx.DrawEllipse(s_handleBrush, s_handlePen, end, HandleRadius, HandleRadius);
    }

    public bool OnPointerPressed(PointerPressedEventArgs e, Point position)
    {
        if (!TryGetEditableElement(out var element, out var properties)) return false;

        // Hit testing runs before the scene and scopes are fetched, so a press that misses every
        // handle returns false without starting an operation.
        var handle = HitTestHandle(properties, position);
        if (handle == LineHandle.None) return false;

        var scene = _sceneAccessor();
        var operations = _scopesAccessor();
        if (scene is null || operations is null) return false;

        var operationLabel = handle == LineHandle.Curve
            ? "Изменить изгиб линии"
            : "Изменить конец линии";
        // The operation covers only this element, and its label depends on whether the curve
        // handle or an endpoint was grabbed.
        _curveScope = operations.BeginPropertyOperation(scene, new[] { element }, operationLabel);
        _draggedElement = element;
        _draggedHandle = handle;
        // The pointer is captured so that later move and release events reach this overlay.
        _overlayManager?.Capture(this, e.Pointer.Id);
        return true;
    }

    public bool OnPointerMoved(PointerEventArgs e, Point position)
    {
        // Moves count only while a drag started by a press is active.
        if (_draggedElement?.Properties is not GeometricProperties properties) return false;

        switch (_draggedHandle)
        {
            case LineHandle.Start:
                // The endpoint that is not dragged is passed back with its current values, so only
                // the dragged end changes.
                properties.TransformEndpoints(position.X, position.Y, properties.EndX, properties.EndY);
                break;
            case LineHandle.End:
                properties.TransformEndpoints(properties.StartX, properties.StartY, position.X, position.Y);
                break;
            case LineHandle.Curve:
                properties.SetCurveControlPointSilently(position.X, position.Y);
                break;
            default:
                return false;
        }

        // Bounds are refreshed after every change of coordinates, and then a repaint is requested.
        _draggedElement.RefreshGeometricBounds();
        _invalidate();
        return true;
    }

    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position)
    {
        if (_draggedElement is null) return false;

        try
        {
            // Disposing the scope ends the operation opened on press; if it throws, the finally
            // block still clears the drag state and releases capture.
            _curveScope?.Dispose();
        }
        finally
        {
            // This reset matches the one in CancelInteraction, so both ways of ending a drag leave
            // the overlay idle.
            _curveScope = null;
            _draggedElement = null;
            _draggedHandle = LineHandle.None;
            _overlayManager?.ReleaseCapture();
            _invalidate();
        }

        return true;
    }

    public void CancelInteraction()
    {
        try
        {
            // Cancel rolls back the edits made during the drag before it disposes the scope,
            // whereas a release only disposes it.
            _curveScope?.Rollback();
            _curveScope?.Dispose();
        }
        finally
        {
            _curveScope = null;
            _draggedElement = null;
            _draggedHandle = LineHandle.None;
            _overlayManager?.ReleaseCapture();
            _invalidate();
        }
    }

    private bool TryGetEditableElement(
        out SceneElement element,
        out GeometricProperties properties)
    {
        element = null!;
        properties = null!;
        // Empty or multiple selections never get handles.
        if (_selection.Count != 1) return false;

        var candidate = _selection.Selected[0];
        // A candidate is rejected if it is locked, has any nonzero rotation, is neither a line nor
        // a pipe, or lacks geometric properties.
        if (candidate.IsLocked
            || candidate.Rotation != 0f
            || candidate.Type is not ElementType.Line and not ElementType.Pipe
            || candidate.Properties is not GeometricProperties geometric)
        {
            return false;
        }

        element = candidate;
        properties = geometric;
        return true;
    }

    private static LineHandle HitTestHandle(
        GeometricProperties properties,
        Point position)
    {
        // Start is tested before end, so when the endpoints lie within tolerance of each other,
        // start wins; for example, a press at (10,0) with start (0,0) and end (20,0) lies 10 units
        // from each and returns Start.
        if (Distance(position, new Point(properties.StartX, properties.StartY)) <= HandleHitTolerance)
        {
            return LineHandle.Start;
        }
        if (Distance(position, new Point(properties.EndX, properties.EndY)) <= HandleHitTolerance)
        {
            return LineHandle.End;
        }
        // The control point is only tested when neither endpoint is hit.
        if (properties.LineRouting == GeometricLineRouting.Curved)
        {
            var control = properties.CurveControlPoint;
            if (Distance(position, new Point(control.X, control.Y)) <= HandleHitTolerance)
            {
                return LineHandle.Curve;
            }
        }
        return LineHandle.None;
    }

    private static double Distance(Point left, Point right)
    {
        var dx = left.X - right.X;
        var dy = left.Y - right.Y;
        // This is the Euclidean distance; for example, a difference of (3,4) gives 5.
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private enum LineHandle
    {
        None,
        Start,
        End,
        Curve
    }
}
