/*
 * Moves selected scene elements through a resize or uniform scale by recomputing their geometry
 * from snapshots taken at drag start, so each pointer move starts from the same original state.
 * BeginResize records the handle, the group bounds, one ElementSnapshot per selected element and,
 * for a single selection, its rotation. Each PerformResize call turns the pointer into the
 * unrotated frame and builds new bounds for the active handle. It then applies aspect locking and
 * the minimum size, rotates the result back and passes the bounds to ResizeElementFromSnapshot for
 * each snapshot. EndResize clears that shared state; ScaleElementFromSnapshot and
 * TransformElementFromSnapshot scale and rotate single snapshots about an anchor.
 */
using System;
using System.Collections.Generic;
using global::Avalonia;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Resizes and scales selected scene elements from their captured start state.
/// </summary>
public sealed class SceneResizeHandler
{
    /// <summary>
    /// PerformResize makes no change when a dimension the drag affects would fall below this size,
    /// for example a Right drag that leaves a width of 9.
    /// </summary>
    internal const double MinimumGroupExtent = 10;

    /// <summary>
    /// Distance, in the units of the points passed to HitTestHandle, within which a point counts as
    /// hitting a handle centre.
    /// </summary>
    private const double HandleHitTestTolerance = 12.0;

    /// <summary>
    /// Gets a value indicating whether an element is currently being resized.
    /// </summary>
    public bool IsResizing { get; set; }

    /// <summary>
    /// Gets or sets the active resize handle.
    /// </summary>
    public ResizeHandle ActiveHandle { get; set; }

    /// <summary>
    /// Gets or sets the initial bounds when resizing started.
    /// </summary>
    public Rect InitialBounds { get; set; }

    /// <summary>
    /// Gets the selected element rotation captured when the resize began.
    /// </summary>
    public double InitialRotation { get; private set; }

    /// <summary>
    /// Gets the snapshots of the selected elements captured when the resize began.
    /// </summary>
    public List<ElementSnapshot> Snapshots { get; } = new();

    /// <summary>
    /// Begins a resize operation by capturing initial state.
    /// </summary>
    public void BeginResize(ResizeHandle handle, Rect groupBounds, IEnumerable<SceneElement> selectedElements)
    {
        ActiveHandle = handle;
        InitialBounds = groupBounds;
        IsResizing = true;

        // Clearing first means snapshots from an earlier resize never mix with the new selection,
        // even if EndResize was not called.
        Snapshots.Clear();
        foreach (SceneElement el in selectedElements)
        {
            Snapshots.Add(new ElementSnapshot(el));
        }

        // Only a single selection keeps its rotation; a group uses 0, so the RotatePoint calls in
        // PerformResize return their input unchanged and the group is resized axis-aligned.
        InitialRotation = Snapshots.Count == 1 ? Snapshots[0].Element.Rotation : 0;
    }

    /// <summary>
    /// Finds the handle drawn at a corner, given clockwise from the top-left, or at the middle of
    /// a side, within the hit tolerance; corners win over sides.
    /// </summary>
    internal static ResizeHandle HitTestHandle(Point point, Point topLeft, Point topRight, Point bottomRight, Point bottomLeft)
    {
        (ResizeHandle Handle, Point At)[] handles =
        [
            (ResizeHandle.TopLeft, topLeft), (ResizeHandle.TopRight, topRight),
            (ResizeHandle.BottomRight, bottomRight), (ResizeHandle.BottomLeft, bottomLeft),
            (ResizeHandle.Top, (topLeft + topRight) / 2), (ResizeHandle.Right, (topRight + bottomRight) / 2),
            (ResizeHandle.Bottom, (bottomRight + bottomLeft) / 2), (ResizeHandle.Left, (bottomLeft + topLeft) / 2),
        ];
        // The array lists the corners before the side midpoints, so the first match wins. On a
        // selection 20 wide, the top midpoint is 10 from the top-left corner; a point on that
        // corner is within 12 of both handles, and it returns TopLeft.
        foreach (var (handle, at) in handles)
        {
            if (GetDistance(point, at) <= HandleHitTestTolerance)
                return handle;
        }

        // No handle centre lies within the tolerance of the point.
        return ResizeHandle.None;
    }

    /// <summary>
    /// Ends the resize operation.
    /// </summary>
    public void EndResize()
    {
        // Resets everything BeginResize set, so a later PerformResize without a new BeginResize
        // has no snapshots and returns an empty list.
        InitialRotation = 0;
        IsResizing = false;
        ActiveHandle = ResizeHandle.None;
        Snapshots.Clear();
    }

    /// <summary>
    /// Applies the 2D rotation matrix about center; positive degrees turn +X toward +Y, which is
    /// clockwise on a Y-down canvas. Example: (10, 0) about (0, 0) by 90 gives about (0, 10).
    /// </summary>
    internal static Point RotatePoint(Point point, Point center, double degrees)
    {
        // An angle of exactly zero skips the trigonometry and returns the input point unchanged.
        if (degrees == 0)
        {
            return point;
        }

        double radians = degrees * Math.PI / 180;
        double cosine = Math.Cos(radians);
        double sine = Math.Sin(radians);
        double dx = point.X - center.X;
        double dy = point.Y - center.Y;
        return new Point(
            center.X + (dx * cosine) - (dy * sine),
            center.Y + (dx * sine) + (dy * cosine));
    }

    /// <summary>
    /// Performs the resize calculation from the given mouse position.
    /// </summary>
    public List<SceneElement> PerformResize(Point currentMousePos, bool maintainAspectRatio)
    {
        ResizeHandle handle = ActiveHandle;
        Rect initialBounds = InitialBounds;
        // A single element resizes about its own pivot; a group always uses the centre pivot.
        Point2D resizePivot = Snapshots.Count == 1
            ? Snapshots[0].Pivot
            : ElementTransformGeometry.CenterPivot;
        Point2D initialOrigin = ElementTransformGeometry.RotationOrigin(
            new Rect2D(initialBounds.X, initialBounds.Y, initialBounds.Width, initialBounds.Height),
            resizePivot);
        Point initialCenter = new(initialOrigin.X, initialOrigin.Y);
        // Rotating the pointer back by the start rotation about the rotation origin lets the
        // handle cases below work against the axis-aligned InitialBounds.
        currentMousePos = RotatePoint(currentMousePos, initialCenter, -InitialRotation);

        Rect resizeBounds;
        Point anchorPoint;

        // Each case spans the rectangle from the pointer to the fixed opposite corner, or to the
        // fixed opposite side for edge handles, and records in anchorPoint the corner that aspect
        // locking keeps in place.
        switch (handle)
        {
            case ResizeHandle.TopLeft:
                resizeBounds = new Rect(currentMousePos, initialBounds.BottomRight);
                anchorPoint = initialBounds.BottomRight;
                break;
            case ResizeHandle.TopRight:
                resizeBounds = new Rect(new Point(initialBounds.Left, currentMousePos.Y), new Point(currentMousePos.X, initialBounds.Bottom));
                anchorPoint = initialBounds.BottomLeft;
                break;
            case ResizeHandle.BottomLeft:
                resizeBounds = new Rect(new Point(currentMousePos.X, initialBounds.Top), new Point(initialBounds.Right, currentMousePos.Y));
                anchorPoint = initialBounds.TopRight;
                break;
            case ResizeHandle.BottomRight:
                resizeBounds = new Rect(initialBounds.TopLeft, currentMousePos);
                anchorPoint = initialBounds.TopLeft;
                break;
            case ResizeHandle.Top:
                resizeBounds = new Rect(new Point(initialBounds.Left, currentMousePos.Y), initialBounds.BottomRight);
                anchorPoint = initialBounds.BottomRight;
                break;
            case ResizeHandle.Bottom:
                resizeBounds = new Rect(initialBounds.TopLeft, new Point(initialBounds.Right, currentMousePos.Y));
                anchorPoint = initialBounds.TopLeft;
                break;
            case ResizeHandle.Left:
                resizeBounds = new Rect(new Point(currentMousePos.X, initialBounds.Top), initialBounds.BottomRight);
                anchorPoint = initialBounds.BottomRight;
                break;
            case ResizeHandle.Right:
                resizeBounds = new Rect(initialBounds.TopLeft, new Point(currentMousePos.X, initialBounds.Bottom));
                anchorPoint = initialBounds.TopLeft;
                break;
            // With None or any other handle, no element is changed.
            default:
                return new List<SceneElement>();
        }

        // When the pointer crosses the fixed side, the spanned rectangle gets a negative width or
        // height; Normalize turns it into the same area with positive size.
        resizeBounds = resizeBounds.Normalize();
        // Left and Right change only the width; Top and Bottom change only the height.
        bool isSingleSideResize = handle is ResizeHandle.Right or ResizeHandle.Left;
        bool isSingleVerticalResize = handle is ResizeHandle.Top or ResizeHandle.Bottom;
        bool isSingleExtentResize = isSingleSideResize || isSingleVerticalResize;

        // Shift keeps the selection's proportions. An edge drag describes only
        // one measurement, so it becomes a non-uniform resize.
        bool preserveMixedTextContentWidth = Snapshots.Count > 1
            && !isSingleExtentResize;
        // Corner drags keep the start proportions when Shift is held, or when a multi-selection
        // contains a text layout. A zero start width or height skips this step, because the ratio
        // would need a division by it.
        if (!isSingleExtentResize
            && (maintainAspectRatio
                || (preserveMixedTextContentWidth
                    && Snapshots.Exists(static snapshot => snapshot.TextLayout.HasValue)))
            && initialBounds.Width > 0 && initialBounds.Height > 0)
        {
            // Example: start bounds 200 by 100 give a ratio of 2.
            double aspectRatio = initialBounds.Width / initialBounds.Height;
            double newWidth = resizeBounds.Width;
            double newHeight = resizeBounds.Height;

            // Too wide: the width is cut to height times ratio, so 300 by 100 becomes 200 by 100.
            // For left handles the X is placed so the right edge stays on the anchor. A height of
            // 0 gives an infinite ratio and a width of 0, which the minimum check below rejects.
            if (newWidth / newHeight > aspectRatio)
            {
                double adjustedHeight = newHeight * aspectRatio;
                resizeBounds = handle switch
                {
                    ResizeHandle.TopLeft or ResizeHandle.BottomLeft =>
                        new Rect(anchorPoint.X - adjustedHeight, resizeBounds.Y, adjustedHeight, resizeBounds.Height),
                    _ => new Rect(anchorPoint.X, resizeBounds.Y, adjustedHeight, resizeBounds.Height),
                };
            }
            else
            {
                // Too tall: the height becomes width divided by ratio, so 200 by 150 becomes 200
                // by 100. For top handles the Y is placed so the bottom edge stays on the anchor.
                double adjustedWidth = newWidth / aspectRatio;
                resizeBounds = handle is ResizeHandle.TopLeft or ResizeHandle.TopRight
                    ? new Rect(resizeBounds.X, anchorPoint.Y - adjustedWidth, resizeBounds.Width, adjustedWidth)
                    : new Rect(resizeBounds.X, anchorPoint.Y, resizeBounds.Width, adjustedWidth);
            }
        }

        // Each edge drag checks only the dimension it moves. Returning early leaves the elements
        // as the previous call left them.
        if ((!isSingleVerticalResize && resizeBounds.Width < MinimumGroupExtent)
            || (!isSingleSideResize && resizeBounds.Height < MinimumGroupExtent))
        {
            return new List<SceneElement>();
        }

        // The new centre, found in the unrotated frame, is rotated back about the start origin so
        // the rectangle sits where it appears on screen. AuthoredRotationBounds with the pivot and
        // rotation then gives the bounds the element stores.
        Point visualResizeCenter = RotatePoint(resizeBounds.Center, initialCenter, InitialRotation);
        resizeBounds = new Rect(
            resizeBounds.Position + (visualResizeCenter - resizeBounds.Center),
            resizeBounds.Size);
        Rect2D authoredBounds = ElementTransformGeometry.AuthoredRotationBounds(
            new Rect2D(resizeBounds.X, resizeBounds.Y, resizeBounds.Width, resizeBounds.Height),
            resizePivot,
            InitialRotation);
        resizeBounds = new Rect(authoredBounds.X, authoredBounds.Y, authoredBounds.Width, authoredBounds.Height);
        // Snapping nearly unchanged bounds to the exact start bounds sends
        // ResizeElementFromSnapshot down its branch that restores geometric elements exactly from
        // the snapshot, so no rounding drift builds up.
        if (BoundsAreClose(initialBounds, resizeBounds))
        {
            resizeBounds = initialBounds;
        }

        var affectedElements = new List<SceneElement>();
        foreach (ElementSnapshot snapshot in Snapshots)
        {
            // Text layouts are scaled only for multi-selection corner drags, and edge drags keep
            // stroke thickness fixed.
            ResizeElementFromSnapshot(
                snapshot,
                initialBounds,
                resizeBounds,
                scaleText: preserveMixedTextContentWidth,
                scaleThickness: !isSingleExtentResize);

            // After an edge resize of a rotated geometric element, align the
            // edge opposite the active handle with its target position.
            if (isSingleExtentResize
                && Snapshots.Count == 1
                && snapshot.Element.Properties is GeometricProperties)
            {
                // Both opposite-edge midpoints are taken from the rectangle and rotated about its
                // own origin into screen space. Their difference is the shift that pins the edge
                // opposite the handle, and a zero difference moves nothing.
                Rect2D edited = snapshot.Element.Bounds;
                Rect editedBounds = new(edited.X, edited.Y, edited.Width, edited.Height);
                Point targetEdge = OppositeSide(resizeBounds, handle);
                Point actualEdge = OppositeSide(editedBounds, handle);
                Point2D targetOrigin = ElementTransformGeometry.RotationOrigin(
                    new Rect2D(resizeBounds.X, resizeBounds.Y, resizeBounds.Width, resizeBounds.Height),
                    resizePivot);
                Point2D actualOrigin = ElementTransformGeometry.RotationOrigin(edited, resizePivot);
                targetEdge = RotatePoint(targetEdge, new Point(targetOrigin.X, targetOrigin.Y), InitialRotation);
                actualEdge = RotatePoint(actualEdge, new Point(actualOrigin.X, actualOrigin.Y), InitialRotation);
                Vector correction = targetEdge - actualEdge;
                if (correction.X != 0 || correction.Y != 0)
                {
                    snapshot.Element.Move(new Vector2D(correction.X, correction.Y));
                }
            }

            // Each snapshot's element is returned, whether or not its geometry changed.
            affectedElements.Add(snapshot.Element);
        }

        return affectedElements;
    }

    /// <summary>
    /// Gives the midpoint of the side opposite an edge handle. The default arm covers Right, which
    /// is the only other handle that reaches here.
    /// </summary>
    private static Point OppositeSide(Rect bounds, ResizeHandle handle) => handle switch
    {
        ResizeHandle.Top => new Point(bounds.Center.X, bounds.Bottom),
        ResizeHandle.Bottom => new Point(bounds.Center.X, bounds.Top),
        ResizeHandle.Left => new Point(bounds.Right, bounds.Center.Y),
        _ => new Point(bounds.Left, bounds.Center.Y),
    };

    /// <summary>
    /// Uses Avalonia's NearlyEquals on position and size, so tiny floating-point differences count
    /// as equal.
    /// </summary>
    private static bool BoundsAreClose(Rect left, Rect right)
        => left.Position.NearlyEquals(right.Position) && left.Size.NearlyEquals(right.Size);

    /// <summary>
    /// Resizes a single element from its snapshot based on old and new bounds.
    /// </summary>
    public static void ResizeElementFromSnapshot(ElementSnapshot snapshot, Rect oldBounds, Rect newBounds, bool scaleText = true, bool scaleThickness = true)
    {
        // Maps a point to the same fractional position in newBounds that it had in oldBounds.
        // Example: old (0,0,100,50) and new (10,10,200,100) send (50,25) to (110,60). It captures
        // the parameters, so the reassignments below change what it maps.
        Point TransformPoint(Point inPoint)
        {
            double nx = (inPoint.X - oldBounds.Left) / oldBounds.Width;
            double ny = (inPoint.Y - oldBounds.Top) / oldBounds.Height;
            return new Point(
                newBounds.Left + (nx * newBounds.Width),
                newBounds.Top + (ny * newBounds.Height));
        }

        SceneElement el = snapshot.Element;

        // For geometric elements, arrowhead lengths are set here, before the point mapping below.
        if (el.Properties is GeometricProperties gp)
        {
            // Unchanged bounds restore the start geometry, arrowheads and element bounds exactly
            // from the snapshot, then skip all mapping.
            if (BoundsAreClose(oldBounds, newBounds)
                && snapshot.StartPoint is Point pureStart
                && snapshot.EndPoint is Point pureEnd)
            {
                gp.TransformArrowheadLengths(
                    snapshot.StartArrowheadLength,
                    snapshot.EndArrowheadLength,
                    snapshot.ArrowheadPadding);
                gp.TransformGeometry(
                    pureStart.X,
                    pureStart.Y,
                    pureEnd.X,
                    pureEnd.Y,
                    snapshot.CalloutWidth,
                    snapshot.CalloutHeight,
                    snapshot.CalloutOffsetX,
                    snapshot.CalloutOffsetY,
                    snapshot.CurveControlPoint?.X,
                    snapshot.CurveControlPoint?.Y,
                    snapshot.GeometricThickness,
                    snapshot.GeometricOutlineThickness);
                el.Bounds = snapshot.OriginalElementBounds;
                return;
            }

            // Corner resizes scale arrowheads by the thickness scale; edge resizes use 1.
            float geometricScale =
                scaleThickness ? ResolveThicknessScale(oldBounds, newBounds) : 1f;
            // An edge resize that actually changed the bounds takes the snapshot's fixed arrowhead
            // values instead of scaled ones.
            bool usesFixedThickness =
                !scaleThickness
                && oldBounds != newBounds;
            gp.TransformArrowheadLengths(
                usesFixedThickness
                    ? snapshot.FixedStartArrowheadLength
                    : snapshot.StartArrowheadLength * geometricScale,
                usesFixedThickness
                    ? snapshot.FixedEndArrowheadLength
                    : snapshot.EndArrowheadLength * geometricScale,
                usesFixedThickness
                    ? snapshot.FixedArrowheadPadding
                    : snapshot.ArrowheadPadding * geometricScale);
        }

        // Without thickness scaling, padded content is resized by its inner bounds.
        if (!scaleThickness)
        {
            // The padding is taken from strokes without erase contours and from geometric elements
            // without a callout; any other element gets none and keeps its bounds unchanged here.
            double? padding = snapshot.Element.Properties switch
            {
                StrokeProperties { EraseContourCount: 0 } stroke => stroke.GeometryPadding,
                GeometricProperties { HasCallout: false } => snapshot.GeometricPadding,
                _ => null,
            };
            if (padding is double contentPadding)
            {
                // The element's own start bounds are mapped into the new group rectangle. Its
                // width and height are scaled by the group's width and height ratios.
                Rect2D rectangle = snapshot.OriginalElementBounds;
                Point topLeft = TransformPoint(new Point(rectangle.X, rectangle.Y));
                var scaledStroke = new Rect(
                    topLeft.X,
                    topLeft.Y,
                    rectangle.Width * newBounds.Width / oldBounds.Width,
                    rectangle.Height * newBounds.Height / oldBounds.Height);
                // Both rectangles shrink to their content areas, the new one using padding
                // recomputed for geometric elements. From here on, TransformPoint and the mappings
                // below work between these inner rectangles rather than the group bounds.
                oldBounds = ContentBounds(new Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height), contentPadding);
                newBounds = ContentBounds(
                    scaledStroke,
                    snapshot.Element.Properties is GeometricProperties geometricProperties
                        ? geometricProperties.ComputeGeometryPadding(snapshot.Element.Type)
                        : contentPadding);
            }
        }
        // The element type's registered behaviour picks the path. A Points element without stroke
        // points, and any other behaviour, fall through to the rectangle mapping below. An
        // Endpoints element without both endpoints returns unchanged.
        ResizeBehavior behavior = ElementTypeRegistry.Instance.GetResizeBehavior(el.Type);

        switch (behavior)
        {
            case ResizeBehavior.Points:
                if (snapshot.StrokePoints != null)
                {
                    StrokeProperties stroke = el.GetProperties<StrokeProperties>();
                    // The stroke is rebuilt from its start points with the old and new rectangles,
                    // and its thickness is scaled only for corner drags.
                    stroke.TransformPointsFromSnapshot(
                        snapshot.StrokePoints,
                        snapshot.StrokeEraseContourPoints,
                        oldBounds.Left,
                        oldBounds.Top,
                        oldBounds.Width,
                        oldBounds.Height,
                        newBounds.Left,
                        newBounds.Top,
                        newBounds.Width,
                        newBounds.Height,
                        snapshot.StrokeThickness *
                            (scaleThickness ? ResolveThicknessScale(oldBounds, newBounds) : 1f));
                    // With erase contours, the bounds are mapped from the start bounds instead of
                    // being recomputed from the points.
                    if (stroke.EraseContourCount > 0)
                    {
                        Rect2D rectangle = snapshot.OriginalElementBounds;
                        Point topLeft = TransformPoint(new Point(rectangle.X, rectangle.Y));
                        el.Bounds = new Rect2D(
                            topLeft.X,
                            topLeft.Y,
                            rectangle.Width * newBounds.Width / oldBounds.Width,
                            rectangle.Height * newBounds.Height / oldBounds.Height);
                    }
                    else
                    {
                        el.Bounds = stroke.ComputeBounds();
                    }
                    return;
                }

                break;
            case ResizeBehavior.Endpoints:
                if (snapshot.StartPoint.HasValue && snapshot.EndPoint.HasValue)
                {
                    GeometricProperties gpProps = el.GetProperties<GeometricProperties>();
                    Point start = TransformPoint(snapshot.StartPoint.Value);
                    Point end = TransformPoint(snapshot.EndPoint.Value);
                    Point? controlPoint = snapshot.CurveControlPoint is Point oldControlPoint
                        ? TransformPoint(new Point(oldControlPoint.X, oldControlPoint.Y))
                        : null;
                    // The ratios keep their sign: callout sizes use the absolute value so they
                    // stay non-negative, while callout offsets keep their direction.
                    double scaleX = newBounds.Width / oldBounds.Width;
                    double scaleY = newBounds.Height / oldBounds.Height;
                    gpProps.TransformGeometry(
                        start.X, start.Y, end.X, end.Y,
                        snapshot.CalloutWidth * Math.Abs(scaleX), snapshot.CalloutHeight * Math.Abs(scaleY),
                        snapshot.CalloutOffsetX * scaleX, snapshot.CalloutOffsetY * scaleY,
                        controlPoint?.X, controlPoint?.Y,
                        snapshot.GeometricThickness *
                            (scaleThickness ? ResolveThicknessScale(oldBounds, newBounds) : 1f),
                        snapshot.GeometricOutlineThickness *
                            (scaleThickness ? ResolveThicknessScale(oldBounds, newBounds) : 1f));
                    el.Bounds = gpProps.ComputeBounds(el.Type);
                    return;
                }

                return;
        }

        // Both corners of the start bounds are mapped, and each dimension is held to at least 1.
        if (snapshot.OriginalBounds is Rect2D rect)
        {
            Point topLeft = TransformPoint(new Point(rect.X, rect.Y));
            Point bottomRight = TransformPoint(new Point(rect.X + rect.Width,
                rect.Y + rect.Height));

            // Text scales by the thickness scale, so a 100 by 100 box stretched to 200 by 50 keeps
            // its text size, since the square root of 2 times 0.5 is 1.
            if (scaleText && snapshot.TextLayout is { } textLayout)
            {
                TextProperties.LayoutSnapshot layout = textLayout;
                el.GetProperties<TextProperties>()
                    .ScaleLayoutFromSnapshot(ref layout, ResolveThicknessScale(oldBounds, newBounds));
            }

            el.Bounds = new Rect2D(
                topLeft.X,
                topLeft.Y,
                Math.Max(1, bottomRight.X - topLeft.X),
                Math.Max(1, bottomRight.Y - topLeft.Y));
        }
    }

    /// <summary>
    /// Insets the rectangle by the padding on every side, keeping its centre and holding each size
    /// to at least 1. Example: 100 by 40 with padding 30 gives 40 by 1.
    /// </summary>
    private static Rect ContentBounds(Rect bounds, double padding)
    {
        double width = Math.Max(1, bounds.Width - (padding * 2));
        double height = Math.Max(1, bounds.Height - (padding * 2));
        return new Rect(bounds.Center.X - width / 2, bounds.Center.Y - height / 2, width, height);
    }

    /// <summary>
    /// Scales one element from its drag-start snapshot around an explicit anchor.
    /// </summary>
    public static void ScaleElementFromSnapshot(
        ElementSnapshot snapshot,
        Point anchor,
        double factor)
    {
        // A non-finite anchor or factor, or a factor of zero or less, leaves the element
        // untouched.
        if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y)
            || !double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        // Uniform scaling about the anchor: with anchor (0,0) and factor 2, (3,4) becomes (6,8).
        Point TransformPoint(Point point) => new(
            anchor.X + ((point.X - anchor.X) * factor),
            anchor.Y + ((point.Y - anchor.Y) * factor));

        SceneElement element = snapshot.Element;
        ResizeBehavior behavior = ElementTypeRegistry.Instance.GetResizeBehavior(element.Type);
        switch (behavior)
        {
            case ResizeBehavior.Points:
                if (snapshot.StrokePoints is not null)
                {
                    StrokeProperties stroke = element.GetProperties<StrokeProperties>();
                    // The arguments pass a 1-by-1 rectangle at the anchor as the old bounds and a
                    // factor-by-factor one at the anchor as the new bounds, with stroke thickness
                    // multiplied by the factor.
                    stroke.TransformPointsFromSnapshot(
                        snapshot.StrokePoints,
                        snapshot.StrokeEraseContourPoints,
                        anchor.X,
                        anchor.Y,
                        1,
                        1,
                        anchor.X,
                        anchor.Y,
                        factor,
                        factor,
                        snapshot.StrokeThickness * (float)factor);
                    // With erase contours, the bounds are scaled from the start bounds instead of
                    // being recomputed from the points.
                    if (stroke.EraseContourCount > 0)
                    {
                        Rect2D baseBounds = snapshot.OriginalElementBounds;
                        Point origin = TransformPoint(new Point(baseBounds.X, baseBounds.Y));
                        element.Bounds = new Rect2D(
                            origin.X,
                            origin.Y,
                            baseBounds.Width * factor,
                            baseBounds.Height * factor);
                    }
                    else
                    {
                        element.Bounds = stroke.ComputeBounds();
                    }
                    return;
                }

                break;

            // Arrowheads, endpoints, control point, callout size and offset, and thickness all
            // scale by the same factor. Without both endpoints, the element falls through to the
            // rectangle path.
            case ResizeBehavior.Endpoints:
                if (snapshot.StartPoint is not null && snapshot.EndPoint is not null)
                {
                    GeometricProperties geometry = element.GetProperties<GeometricProperties>();
                    geometry.TransformArrowheadLengths(
                        snapshot.StartArrowheadLength * factor,
                        snapshot.EndArrowheadLength * factor,
                        snapshot.ArrowheadPadding * factor);
                    Point start = TransformPoint(snapshot.StartPoint.Value);
                    Point end = TransformPoint(snapshot.EndPoint.Value);
                    Point? controlPoint = snapshot.CurveControlPoint is Point oldControlPoint
                        ? TransformPoint(new Point(oldControlPoint.X, oldControlPoint.Y))
                        : null;
                    geometry.TransformGeometry(
                        start.X, start.Y, end.X, end.Y,
                        snapshot.CalloutWidth * factor, snapshot.CalloutHeight * factor,
                        snapshot.CalloutOffsetX * factor, snapshot.CalloutOffsetY * factor,
                        controlPoint?.X, controlPoint?.Y,
                        snapshot.GeometricThickness * (float)factor,
                        snapshot.GeometricOutlineThickness * (float)factor);
                    element.Bounds = geometry.ComputeBounds(element.Type);
                    return;
                }

                break;
        }

        // Here a text layout is always scaled, and the start bounds scale without the minimum of
        // 1.
        if (snapshot.OriginalBounds is Rect2D rectangle)
        {
            Point topLeft = TransformPoint(new Point(rectangle.X, rectangle.Y));
            if (snapshot.TextLayout is { } textLayout)
            {
                TextProperties.LayoutSnapshot layout = textLayout;
                element.GetProperties<TextProperties>().ScaleLayoutFromSnapshot(ref layout, factor);
            }

            element.Bounds = new Rect2D(
                topLeft.X,
                topLeft.Y,
                rectangle.Width * factor,
                rectangle.Height * factor);
        }
    }

    /// <summary>
    /// Scales scene geometry and rotates the element, either around the anchor
    /// or, when requested, in place around its own rotation origin.
    /// </summary>
    public static void TransformElementFromSnapshot(
        ElementSnapshot snapshot,
        Point anchor,
        double factor,
        double rotationDegrees,
        bool preserveElementCenter = false)
    {
        // A non-finite angle leaves the element untouched, including its scale.
        if (!double.IsFinite(rotationDegrees))
        {
            return;
        }

        ScaleElementFromSnapshot(snapshot, anchor, factor);
        // In place: only the rotation changes, and the position stays where the scaling put it.
        if (preserveElementCenter)
        {
            snapshot.Element.Rotation =
                NormalizeDegrees(snapshot.Rotation + (float)rotationDegrees);
            return;
        }

        // The start rotation origin is scaled about the anchor, then rotated about it by the
        // angle. Example: anchor (0,0), origin (10,0), factor 2 and 90 degrees give a target of
        // about (0,20).
        Point2D scaledOrigin =
            ElementTransformGeometry.RotationOrigin(snapshot.OriginalElementBounds, snapshot.Pivot);
        double scaledX = scaledOrigin.X;
        double scaledY = scaledOrigin.Y;
        double anchoredX = anchor.X + ((scaledX - anchor.X) * factor);
        double anchoredY = anchor.Y + ((scaledY - anchor.Y) * factor);
        double radians = rotationDegrees * Math.PI / 180;
        double cosine = Math.Cos(radians);
        double sine = Math.Sin(radians);
        double deltaX = anchoredX - anchor.X;
        double deltaY = anchoredY - anchor.Y;
        double targetX = anchor.X + (deltaX * cosine) - (deltaY * sine);
        double targetY = anchor.Y + (deltaX * sine) + (deltaY * cosine);
        // The element is moved so its current rotation origin, taken after scaling, lands on that
        // target.
        Point2D currentOrigin =
            ElementTransformGeometry.RotationOrigin(snapshot.Element.Bounds, snapshot.Pivot);

        double currentX = currentOrigin.X;
        double currentY = currentOrigin.Y;
        snapshot.Element.Move(new Vector2D(targetX - currentX, targetY - currentY));
        snapshot.Element.Rotation =
            NormalizeDegrees(snapshot.Rotation + (float)rotationDegrees);
    }

    /// <summary>
    /// Brings an angle into the range 0 to 360. C# % keeps the sign of the left operand, so -90
    /// gives -90 and then 270; a non-finite angle becomes 0.
    /// </summary>
    private static float NormalizeDegrees(float angle)
    {
        if (!float.IsFinite(angle))
        {
            return 0;
        }

        float normalized = angle % 360f;
        return normalized < 0 ? normalized + 360f : normalized;
    }

    /// <summary>
    /// Calculates distance between two points.
    /// </summary>
    private static double GetDistance(Point a, Point b)
    {
        // Euclidean distance, used against HandleHitTestTolerance.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns the geometric mean of the two axis ratios, so thickness follows the change in area.
    /// 100 by 50 to 200 by 100 gives 2, and 100 by 100 to 200 by 50 gives 1. A start size of zero
    /// or less gives 1.
    /// </summary>
    private static float ResolveThicknessScale(Rect oldBounds, Rect newBounds)
    {
        if (oldBounds.Width <= 0 || oldBounds.Height <= 0)
        {
            return 1f;
        }

        var xScale = Math.Abs(newBounds.Width / oldBounds.Width);
        var yScale = Math.Abs(newBounds.Height / oldBounds.Height);
        return (float)Math.Sqrt(xScale * yScale);
    }
}
