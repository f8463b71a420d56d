/*
 * Draws the canvas selection layer and handles drags on its resize handles. Render paints, in this
 * order, a thin frame for a hovered unselected element, then either a rotated frame with handles
 * for a single selection or an axis-aligned box with handles for several. It then paints dashed
 * lasso and placement rectangles and a dashed frame with a marker for the trigger target, so later
 * drawings sit on top. A pointer press that hits a handle starts a resize in the assigned
 * SceneResizeHandler and, when scopes and a scene are available, opens a scale operation scope.
 * Moves and the release of that same pointer drive the handler, and EndResize closes the scope.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Overlay that draws the selection indicator, including rotation visualization.
/// </summary>
public sealed class SelectionOverlay : ICanvasOverlay
{
    private readonly SceneSelectionManager _selection;
    private Rect? _lassoRect;
    private Rect? _placementRect;
    /// <summary>
    /// Null hides the trigger frame; SetTriggerTarget sets it together with its rotation.
    /// </summary>
    private Rect2D? _triggerTarget;
    private float _triggerRotation;
    private SceneElement? _hoveredElement;

    public int ZOrder => 100;
    public bool IsActive { get; set; } = true;

    private static readonly Pen _selectionPen = new Pen(
        new SolidColorBrush(new Color(255, 255, 59, 48), 1),
        2);
    private static readonly Pen _selectionDashPen = new Pen(
        new SolidColorBrush(new Color(255, 139, 123, 247), 1),
        1,
        new DashStyle(new double[] { 4, 4 }, 0));
    private static readonly Pen _hoverPen = new Pen(
        new SolidColorBrush(new Color(210, 139, 123, 247), 1));
    private static readonly Pen _triggerGlyphPen = new Pen(Brushes.White, 1.5);

    private const double HandleSize = 10;

    public SelectionOverlay(SceneSelectionManager selection)
    {
        _selection = selection;
    }

    public void SetLassoRect(Rect? rect) => _lassoRect = rect;
    public void SetPlacementRect(Rect? rect) => _placementRect = rect;

    /// <summary>
    /// Compares by reference and returns whether the hovered element changed.
    /// </summary>
    public bool SetHoveredElement(SceneElement? element)
    {
        if (ReferenceEquals(_hoveredElement, element)) return false;
        _hoveredElement = element;
        return true;
    }

    internal void SetTriggerTarget(Rect2D? bounds, float rotation)
    {
        _triggerTarget = bounds;
        _triggerRotation = rotation;
    }

    /// <summary>
    /// When set, this supplies the bounds used for drawing and for handle hit-testing in place of
    /// each element's Bounds. The starting bounds of a resize still come from Bounds.
    /// </summary>
    public Func<SceneElement, Rect2D>? EffectiveBoundsResolver { get; set; }

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        // A hovered element that is already selected gets no extra frame, because its selection
        // frame already marks it.
        if (_hoveredElement != null && !_selection.Contains(_hoveredElement))
        {
            var hoverBounds = EffectiveBoundsResolver?.Invoke(_hoveredElement) ??
                              _hoveredElement.Bounds;
            // DrawElementFrame rotates corners about the box centre, so the bounds first go
            // through CenteredRotationBounds with the element's pivot and rotation.
            hoverBounds = ElementTransformGeometry.CenteredRotationBounds(
                hoverBounds,
                _hoveredElement.Pivot,
                _hoveredElement.Rotation,
                pixelScaleX: 1,
                pixelScaleY: 1);
            DrawElementFrame(
                ctx,
                hoverBounds,
                _hoveredElement.Rotation,
                _hoverPen,
                drawHandles: false);
        }

        if (_selection.Count > 0)
        {
            if (_selection.Count == 1)
            {
                var e = _selection.Selected[0];
                var bounds = EffectiveBoundsResolver?.Invoke(e) ?? e.Bounds;
                bounds = ElementTransformGeometry.CenteredRotationBounds(
                    bounds,
                    e.Pivot,
                    e.Rotation,
                    pixelScaleX: 1,
                    pixelScaleY: 1);
                DrawElementFrame(ctx, bounds, e.Rotation, _selectionPen, drawHandles: true);
            }
            else
            {
                // Several elements share one axis-aligned box, and the rotation of each element is
                // not shown here.
                var rect = ComputeEffectiveBoundingBox();
                if (rect is Rect bounds)
                {
                    ctx.DrawRectangle(null, _selectionPen, bounds);
                    DrawHandles(ctx, bounds);
                }
            }
        }

        if (_lassoRect.HasValue)
        {
            var r = _lassoRect.Value;
            ctx.DrawRectangle(null, _selectionDashPen, r);
        }

        if (_placementRect.HasValue)
        {
            var r = _placementRect.Value;
            ctx.DrawRectangle(null, _selectionDashPen, r);
        }

        if (_triggerTarget is { } target)
        {
            DrawElementFrame(ctx, target, _triggerRotation, _selectionDashPen,
                drawHandles: false);
            // Corner index 1 is the top-right corner after rotation. The filled circle has radius
            // HandleSize, twice that of a resize handle, and the three lines draw a small glyph
            // centred on it.
            var handle = GetRotatedCorner(target, _triggerRotation, 1);
            ctx.DrawEllipse(
                _selectionDashPen.Brush,
                null,
                handle,
                HandleSize,
                HandleSize);
            ctx.DrawLine(_triggerGlyphPen,
                handle + new Vector(2, -6), handle + new Vector(-3, 1));
            ctx.DrawLine(_triggerGlyphPen,
                handle + new Vector(-3, 1), handle + new Vector(3, -1));
            ctx.DrawLine(_triggerGlyphPen,
                handle + new Vector(3, -1), handle + new Vector(-2, 6));
        }
    }

    /// <summary>
    /// Without a resolver this falls back to the raw-bounds union. Otherwise it unions the
    /// resolver's bounds the same way, without accounting for rotation. It returns null for an
    /// empty selection.
    /// </summary>
    private Rect? ComputeEffectiveBoundingBox()
    {
        var resolver = EffectiveBoundsResolver;
        if (resolver is null)
            return SceneSelectionManager.CalculateBoundingBox(_selection.Selected);

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var any = false;
        foreach (var e in _selection.Selected)
        {
            any = true;
            var b = resolver(e);
            if (b.X < minX) minX = b.X;
            if (b.Y < minY) minY = b.Y;
            if (b.Right > maxX) maxX = b.Right;
            if (b.Bottom > maxY) maxY = b.Bottom;
        }
        if (!any) return null;
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    private static void DrawHandles(DrawingContext ctx, Rect rect)
    {
        // Ellipse radii are half of HandleSize, so each handle is 10 units across.
        double hs = HandleSize / 2;

        ctx.DrawEllipse(Brushes.White, _selectionPen, rect.TopLeft, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, rect.TopRight, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, rect.BottomLeft, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, rect.BottomRight, hs, hs);
        DrawSideHandles(ctx, rect.TopLeft, rect.TopRight, rect.BottomRight,
            rect.BottomLeft, hs);
    }

    private static void DrawElementFrame(
        DrawingContext ctx,
        Rect2D bounds,
        float rotation,
        Pen pen,
        bool drawHandles)
    {
        var tl = GetRotatedCorner(bounds, rotation, 0);
        var tr = GetRotatedCorner(bounds, rotation, 1);
        var br = GetRotatedCorner(bounds, rotation, 2);
        var bl = GetRotatedCorner(bounds, rotation, 3);

        ctx.DrawLine(pen, tl, tr);
        ctx.DrawLine(pen, tr, br);
        ctx.DrawLine(pen, br, bl);
        ctx.DrawLine(pen, bl, tl);

        if (!drawHandles) return;

        double hs = HandleSize / 2;
        ctx.DrawEllipse(Brushes.White, _selectionPen, tl, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, tr, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, br, hs, hs);
        ctx.DrawEllipse(Brushes.White, _selectionPen, bl, hs, hs);
        DrawSideHandles(ctx, tl, tr, br, bl, hs);
    }

    /// <summary>
    /// Side handles sit at edge midpoints, so the same helper serves both axis-aligned and rotated
    /// frames.
    /// </summary>
    private static void DrawSideHandles(
        DrawingContext ctx,
        Point topLeft,
        Point topRight,
        Point bottomRight,
        Point bottomLeft,
        double radius)
    {
        ctx.DrawEllipse(Brushes.White, _selectionPen, (topLeft + topRight) / 2, radius, radius);
        ctx.DrawEllipse(Brushes.White, _selectionPen, (topRight + bottomRight) / 2, radius, radius);
        ctx.DrawEllipse(Brushes.White, _selectionPen, (bottomRight + bottomLeft) / 2, radius, radius);
        ctx.DrawEllipse(Brushes.White, _selectionPen, (bottomLeft + topLeft) / 2, radius, radius);
    }

    /// <summary>
    /// Rotates one corner of bounds by rotation degrees about the box centre. Indexes 0 to 3 go
    /// top-left, top-right, bottom-right, bottom-left, and any other index throws. For bounds
    /// (0,0,10,20) rotated 90, the centre is (5,10) and corner 1 is (10,0) with offset (5,-10), so
    /// the result is (5+10, 10+5) = (15,15), a clockwise turn with y pointing down.
    /// </summary>
    internal static Point GetRotatedCorner(Rect2D bounds, float rotation, int cornerIndex)
    {
        double rad = rotation * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double cx = bounds.X + bounds.Width / 2, cy = bounds.Y + bounds.Height / 2;

        Point corner = cornerIndex switch
        {
            0 => new Point(bounds.X, bounds.Y),
            1 => new Point(bounds.Right, bounds.Y),
            2 => new Point(bounds.Right, bounds.Bottom),
            3 => new Point(bounds.X, bounds.Bottom),
            _ => throw new ArgumentOutOfRangeException(nameof(cornerIndex))
        };

        double dx = corner.X - cx, dy = corner.Y - cy;
        return new Point(cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
    }

    /// <summary>
    /// Set by the canvas: a handle drag runs through this handler, in one scale scope of the
    /// current scene, and reports each step through Changed.
    /// </summary>
    internal SceneResizeHandler? ResizeHandler { get; set; }
    internal ISceneOperationScopes? OperationScopes { get; set; }
    internal Func<Scene?>? SceneAccessor { get; set; }
    internal Action? Changed { get; set; }
    private ISceneOperationScope? _resizeScope;
    /// <summary>
    /// Non-null while a handle drag is active. It blocks new presses and limits moves and releases
    /// to the pointer that started the drag.
    /// </summary>
    private int? _resizePointerId;

    // A press off the handles returns false so the canvas continues processing it.
    public bool OnPointerPressed(PointerPressedEventArgs e, Point position)
    {
        // Returns false when there is no handler, when nothing is selected, or while a drag is
        // already running.
        if (ResizeHandler is not { } resizer || _selection.Count == 0 || _resizePointerId is not null)
            return false;
        // Locked elements are left out of the resize, and if every selected element is locked no
        // drag starts.
        var movable = _selection.Selected.Where(static element => !element.IsLocked).ToList();
        if (movable.Count == 0)
            return false;
        Point[] corners;
        Rect initialBounds;
        if (_selection.Count == 1)
        {
            var element = _selection.Selected[0];
            var drawn = ElementTransformGeometry.CenteredRotationBounds(
                EffectiveBoundsResolver?.Invoke(element) ?? element.Bounds,
                element.Pivot, element.Rotation, pixelScaleX: 1, pixelScaleY: 1);
            // Handles are hit-tested on the drawn, rotated frame, while the handler receives the
            // element's unrotated Bounds as its starting rectangle.
            corners = [.. Enumerable.Range(0, 4).Select(i => GetRotatedCorner(drawn, element.Rotation, i))];
            initialBounds = new Rect(element.Bounds.X, element.Bounds.Y, element.Bounds.Width, element.Bounds.Height);
        }
        else
        {
            if (SceneSelectionManager.CalculateBoundingBox(_selection.Selected) is not Rect group)
                return false;
            initialBounds = group;
            // Corners follow the effective box that Render draws, in the top-left, top-right,
            // bottom-right, bottom-left order that HitTestHandle receives.
            var box = ComputeEffectiveBoundingBox() ?? group;
            corners = [box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft];
        }
        var handle = SceneResizeHandler.HitTestHandle(position, corners[0], corners[1], corners[2], corners[3]);
        if (handle == ResizeHandle.None)
            return false;

        resizer.BeginResize(handle, initialBounds, movable);
        _resizePointerId = e.Pointer.Id;
        // Without scopes or a scene the resize still runs, only with no scope around it.
        if (OperationScopes is { } scopes && SceneAccessor?.Invoke() is { } scene)
            _resizeScope = scopes.BeginScaleOperation(scene, movable);
        return true;
    }

    public bool OnPointerMoved(PointerEventArgs e, Point position)
    {
        if (_resizePointerId != e.Pointer.Id || ResizeHandler is not { IsResizing: true } resizer)
            return false;
        // Shift state is passed on every step, and Changed fires after each step.
        resizer.PerformResize(position, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        Changed?.Invoke();
        return true;
    }

    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position)
    {
        if (_resizePointerId != e.Pointer.Id || ResizeHandler is not { IsResizing: true } resizer)
            return false;
        // The release position is applied as a final step before the drag ends, so a release away
        // from the last move point is not lost.
        resizer.PerformResize(position, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        EndResize();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Ends a handle drag; the scope commits what the drag applied as one step.</summary>
    internal void EndResize()
    {
        // Clearing the pointer id lets the next press start a drag, and the scope is disposed
        // after the handler ends its resize.
        ResizeHandler?.EndResize();
        _resizePointerId = null;
        _resizeScope?.Dispose();
        _resizeScope = null;
    }
}
