/*
 * Erases parts of stroke elements along the path of one pointer, inside an erase scope that is
 * opened from the canvas on press and committed on release. Each sweep turns the segment between
 * two positions into a capsule-shaped polygon. That polygon is moved into each visible, unlocked
 * stroke element's unrotated space and handed to the scope. While the primary pointer is down, a
 * second touch pointer can span a rectangle with it, and a rectangle held long and large enough is
 * erased too. A whole element under a point can also be removed through a separate element
 * removal.
 */
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using static System.Math;
using Point = Avalonia.Point;

namespace CallaVia.Studio.Controls;

internal sealed class VectorEraserToolState : ToolStateBase
{
    /// <summary>
    /// The largest distance, in canvas units, allowed between the true circle and the polygon built
    /// for it.
    /// </summary>
    private const double MaximumContourError = .5;
    /// <summary>
    /// A rectangle is erased only if the second touch stays down at least the hold time in
    /// milliseconds and both of its sides reach the minimum side.
    /// </summary>
    private const double RectangleMinimumSide = 24;
    private const long RectangleHoldMilliseconds = 350;

    private int? _pointerId;
    /// <summary>
    /// The second touch pointer that spans the erase rectangle; while it is set, primary moves only
    /// update the preview.
    /// </summary>
    private int? _rectanglePointerId;
    private Point _lastPosition;
    private Point _primaryPosition;
    private Point _rectanglePosition;
    private long _rectangleStartedAt;
    /// <summary>
    /// Records that the primary pointer was released while a rectangle was open, so the erase
    /// completes when the rectangle ends.
    /// </summary>
    private bool _primaryReleased;
    private IVectorEraseScope? _eraseScope;
    private readonly Func<double>? _thicknessProvider;
    /// <summary>
    /// Reused between sweeps and grown as needed, so a contour is not allocated for every move.
    /// </summary>
    private double[] _contourBuffer = [];
    private double[] _localContourBuffer = [];

    public VectorEraserToolState(SceneCanvas canvas, Func<double>? thicknessProvider = null)
        : base(canvas) => _thicknessProvider = thicknessProvider;

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        if (_pointerId.HasValue)
            return;
        _pointerId = e.Pointer.Id;
        _lastPosition = pos;
        _primaryPosition = pos;
        _primaryReleased = false;
        _eraseScope = Canvas.BeginVectorErase();
        // A press alone erases a full circle around the point.
        ApplySweep(pos, pos);
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        if (_pointerId != e.Pointer.Id)
            return;
        _primaryPosition = pos;
        if (_rectanglePointerId.HasValue)
        {
            UpdateRectanglePreview();
            return;
        }

        var deltaX = pos.X - _lastPosition.X;
        var deltaY = pos.Y - _lastPosition.Y;
        var radius = GetRadius();
        // Moves shorter than half the radius, and never shorter than 2 units, are skipped and
        // merged into the next sweep. With thickness 20 the radius is 10 and the spacing is 5.
        var spacing = Max(2, radius * .5);
        if (deltaX * deltaX + deltaY * deltaY < spacing * spacing)
            return;
        ApplySweep(_lastPosition, pos);
        _lastPosition = pos;
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        if (_pointerId != e.Pointer.Id)
            return;
        _primaryPosition = pos;
        if (_rectanglePointerId.HasValue)
        {
            _primaryReleased = true;
            UpdateRectanglePreview();
            return;
        }
        CompleteErase(pos);
    }

    internal bool TryBeginRectangle(PointerPressedEventArgs e, Point pos)
    {
        // A rectangle can start only from a touch pointer other than the primary, only while a
        // primary erase is running, and only when no rectangle is open.
        if (!_pointerId.HasValue || _pointerId == e.Pointer.Id || _rectanglePointerId.HasValue ||
            e.Pointer.Type != PointerType.Touch)
            return false;

        _rectanglePointerId = e.Pointer.Id;
        _rectanglePosition = pos;
        _rectangleStartedAt = Environment.TickCount64;
        // Capturing keeps this pointer's later events on the canvas even when it leaves the
        // control.
        e.Pointer.Capture(Canvas);
        UpdateRectanglePreview();
        return true;
    }

    internal bool TryEraseWholeElement(Point position)
    {
        SceneElement? target = null;
        var cache = new System.Collections.Generic.HashSet<SceneElement>();
        var point = new Point2D(position.X, position.Y);
        foreach (var element in Canvas.Elements)
            if (EraserToolState.CanEraseElementAt(element, point, cache) && SceneCanvas.IsVisuallyAbove(element, target))
                target = element;
        if (target is null)
            return false;

        using var removal = Canvas.BeginElementRemoval();
        if (removal is null || !removal.Remove(target))
            return false;
        removal.Commit();
        Canvas.InvalidateVisual();
        return true;
    }

    internal bool TryUpdateRectangle(PointerEventArgs e, Point pos)
    {
        if (_rectanglePointerId != e.Pointer.Id)
            return false;
        _rectanglePosition = pos;
        UpdateRectanglePreview();
        return true;
    }

    internal bool TryCompleteRectangle(PointerReleasedEventArgs e, Point pos)
    {
        if (_rectanglePointerId != e.Pointer.Id)
            return false;
        _rectanglePosition = pos;

        // For example, a touch held 400 ms that spans 30 by 20 is not applied, because the height
        // is below 24.
        var heldTime = Environment.TickCount64 - _rectangleStartedAt;
        var rectangle = GetRectangleBounds();
        if (heldTime >= RectangleHoldMilliseconds && rectangle.Width >= RectangleMinimumSide &&
            rectangle.Height >= RectangleMinimumSide)
            ApplyRectangle(rectangle);

        _rectanglePointerId = null;
        Canvas.SetPlacementPreview(null);
        // The sweep restarts from the primary's current position, so the distance the primary
        // moved during the rectangle is not erased.
        _lastPosition = _primaryPosition;
        if (_primaryReleased)
            CompleteErase(_primaryPosition);
        return true;
    }

    private void CompleteErase(Point pos)
    {
        try
        {
            // Moves below the spacing were never swept, so the tail from the last swept point to
            // the release point is swept here.
            if (pos != _lastPosition)
                ApplySweep(_lastPosition, pos);
            _eraseScope?.Commit();
        }
        finally
        {
            // State is reset and the scope disposed even if a sweep or the commit throws.
            _eraseScope?.Dispose();
            _eraseScope = null;
            _pointerId = null;
            _rectanglePointerId = null;
            _primaryReleased = false;
            Canvas.SetPlacementPreview(null);
        }
    }

    public override void OnDeactivated()
    {
        // Deactivation discards any uncommitted erase instead of committing it.
        _eraseScope?.Rollback();
        _eraseScope?.Dispose();
        _eraseScope = null;
        _pointerId = null;
        _rectanglePointerId = null;
        _primaryReleased = false;
        Canvas.SetPlacementPreview(null);
    }

    private void UpdateRectanglePreview() => Canvas.SetPlacementPreview(GetRectangleBounds());

    private Rect2D GetRectangleBounds()
    {
        // The primary and second pointer positions are opposite corners, in either order.
        return new Rect2D(
            Min(_primaryPosition.X, _rectanglePosition.X),
            Min(_primaryPosition.Y, _rectanglePosition.Y),
            Math.Abs(_rectanglePosition.X - _primaryPosition.X),
            Math.Abs(_rectanglePosition.Y - _primaryPosition.Y));
    }

    internal void ApplyRectangle(Rect2D rectangle)
    {
        if (_eraseScope is null)
            return;

        // The four corners plus the first one repeated give a closed outline; unlike sweeps, no
        // per-element intersection test runs before it is applied.
        Span<double> contour = stackalloc double[]
        {
            rectangle.X, rectangle.Y,
            rectangle.Right, rectangle.Y,
            rectangle.Right, rectangle.Bottom,
            rectangle.X, rectangle.Bottom,
            rectangle.X, rectangle.Y
        };

        var changed = false;
        foreach (var element in Canvas.Elements)
            if (!element.IsLocked && element.EffectiveIsVisible &&
                element.Properties is StrokeProperties)
                changed |= ApplyWorldContour(element, contour);
        if (!changed)
            return;
        // The canvas is told of a mutation and redrawn only when at least one element changed.
        Canvas.MarkMutationOccurred();
        Canvas.InvalidateVisual();
    }

    private void ApplySweep(Point start, Point end)
    {
        if (_eraseScope is null)
            return;

        var radius = GetRadius();
        var contourLength = BuildCapsuleContour(start, end, radius, ref _contourBuffer);
        var contour = _contourBuffer.AsSpan(0, contourLength);

        var changed = false;
        foreach (var element in Canvas.Elements)
        {
            if (element.IsLocked || !element.EffectiveIsVisible)
                continue;
            if (element.Properties is not StrokeProperties properties)
                continue;
            // Both endpoints are moved into the element's unrotated space, so the stroke can test
            // the sweep before the full contour is applied.
            var localStart = SelectionToolState.UnrotatePoint(new Point2D(start.X, start.Y),
                element.Bounds, element.Rotation, element.Pivot);
            var localEnd = SelectionToolState.UnrotatePoint(new Point2D(end.X, end.Y),
                element.Bounds, element.Rotation, element.Pivot);
            if (properties.IntersectsEraseSweep(localStart, localEnd, radius))
                changed |= ApplyWorldContour(element, contour);
        }

        if (!changed)
            return;
        Canvas.MarkMutationOccurred();
        Canvas.InvalidateVisual();
    }

    private bool ApplyWorldContour(SceneElement element, ReadOnlySpan<double> contour)
    {
        // The local buffer grows to the contour's size and is reused; only its first
        // contour.Length values are passed on.
        if (_localContourBuffer.Length < contour.Length)
            _localContourBuffer = new double[contour.Length];
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (var index = 0; index + 1 < contour.Length; index += 2)
        {
            var local = SelectionToolState.UnrotatePoint(
                new Point2D(contour[index], contour[index + 1]),
                element.Bounds, element.Rotation, element.Pivot);
            _localContourBuffer[index] = local.X;
            _localContourBuffer[index + 1] = local.Y;
            minX = Min(minX, local.X);
            minY = Min(minY, local.Y);
            maxX = Max(maxX, local.X);
            maxY = Max(maxY, local.Y);
        }

        // The bounding box of the unrotated contour must intersect the element's bounds before the
        // scope is asked to apply it. The result is true only when the scope returns true.
        var bounds = new Rect2D(minX, minY, maxX - minX, maxY - minY);
        return element.Bounds.Intersects(bounds) &&
               _eraseScope?.Apply(element, _localContourBuffer.AsSpan(0, contour.Length)) == true;
    }

    private double GetRadius()
        => Max(.5, (_thicknessProvider?.Invoke() ?? Canvas.DrawingSettings.Thickness) / 2);

    internal static int BuildCapsuleContour(Point start, Point end, double radius, ref double[] buffer)
    {
        // A circle has pointwise error r(1-cos(theta/2)). Choose the largest
        // circle segment angle that meets the maximum error before casting the
        // angle to an (even, non-zero) segment count.
        if (!double.IsFinite(radius) || radius <= 0)
            return 0;
        // For radius 10, 1 - 0.5/10 = 0.95 and acos gives about 0.318, so the angle is about
        // 0.635. PI over that angle is about 4.95, which rounds up to 5 and then to the even count
        // 6. Clamp keeps Acos in range for radii under 0.25, and the 0.01 floor avoids dividing by
        // zero when a huge radius makes the angle zero.
        var maximumAngle = 2 * Acos(Clamp(1 - MaximumContourError / radius, -1, 1));
        var segments = Max(4, (int)Ceiling(PI / Max(maximumAngle, .01)));
        if ((segments & 1) != 0)
            segments++;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A tap yields segments*2 points around a circle, and a drag yields segments+1 points per
        // semicircle. With 6 segments that is 12 or 14 points, meaning 24 or 28 values.
        var vertexCount = lengthSquared < 1e-6 ? segments * 2 : (segments + 1) * 2;
        var valueCount = checked(vertexCount * 2);
        // When the buffer grows it at least doubles, so repeated sweeps rarely reallocate; the
        // return value is the count of values written, with x and y interleaved.
        if (buffer.Length < valueCount)
            buffer = new double[Max(valueCount, buffer.Length * 2)];

        if (lengthSquared < 1e-6)
        {
            // A tap (not a drag) erases one full radius: a full closed circle.
            for (var index = 0; index < vertexCount; index++)
            {
                var angle = 2 * PI * index / vertexCount;
                buffer[index * 2] = start.X + Cos(angle) * radius;
                buffer[index * 2 + 1] = start.Y + Sin(angle) * radius;
            }
            return valueCount;
        }

        var rotation = Atan2(dy, dx);
        var written = 0;
        // Right semicircle around "end" (angles running clockwise): wraps
        // a convex cap over the dab's travel-direction end.
        for (var index = 0; index <= segments; index++)
        {
            // The arc runs from rotation minus 90 degrees to rotation plus 90, so its first and
            // last points lie one radius to either side of the travel line through the end point.
            var angle = rotation - PI / 2 + PI * index / segments;
            buffer[written++] = end.X + Cos(angle) * radius;
            buffer[written++] = end.Y + Sin(angle) * radius;
        }
        // Left semicircle around "start" (angles continuing clockwise): folds
        // the two semicircles into one convex capsule for the whole sweep.
        for (var index = 0; index <= segments; index++)
        {
            // This arc starts on the same side where the previous one stopped and continues
            // another half turn, so the points trace the capsule outline in one consistent
            // direction.
            var angle = rotation + PI / 2 + PI * index / segments;
            buffer[written++] = start.X + Cos(angle) * radius;
            buffer[written++] = start.Y + Sin(angle) * radius;
        }
        return written;
    }
}
