using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Default selection tool. Click to select a single element, click empty
/// space to start a lasso, drag to move the selection.
/// </summary>
internal sealed class SelectionToolState : ToolStateBase
{
    /// <summary>
    /// Thresholds are in canvas units and tested per axis, so a move must exceed the value on X or
    /// on Y alone; touch gets larger values because fingers jitter more than a mouse.
    /// </summary>
    private const double LassoThreshold = 4.0;
    private const double MoveThreshold = 2.0;
    private const double LassoThresholdTouch = 12.0;
    private const double MoveThresholdTouch = 10.0;

    // Per-pointer drag ownership. Ignore events from non-owning pointers.
    private int? _activePointerId;
    private bool _isDragging;
    private bool _moveStarted;
    private Point _dragStart;
    // Touch lasso pre-claim state. Distinguishes "scene empty, drag to marquee"
    // from "click element". _lassoStart is set on pointer-down on empty scene; the threshold
    // cross converts it to an active lasso on MouseMove.
    private Point? _lassoStart;
    /// <summary>
    /// Set only for a touch press on empty space while a pinch-eligible selection exists; the
    /// selection is then kept until the pointer either crosses the lasso threshold or is released.
    /// </summary>
    private bool _preserveSelectionForPotentialGroupPinch;
    // Rectangle phase: two-finger touch marquee.
    private bool _canBeginRectangle;
    private Point _pointerPosition;
    /// <summary>
    /// Both ids are null outside the two-finger marquee; it counts as active while either finger is
    /// still down.
    /// </summary>
    private int? _areaPrimaryPointerId;
    private int? _areaSecondaryPointerId;
    private Point _areaSecondaryPosition;
    /// <summary>
    /// Once true, further moves from either finger are swallowed so the committed rectangle no
    /// longer changes.
    /// </summary>
    private bool _areaCommitted;
    private ISceneOperationScope? _moveScope;
    private List<SceneElement>? _movableElements;

    internal bool HasStartedMove => _moveStarted;
    internal bool HasRectangleSelection => _areaPrimaryPointerId != null || _areaSecondaryPointerId != null;

    private static double MoveThresholdFor(PointerEventArgs e)
        => e.Pointer.Type == PointerType.Touch ? MoveThresholdTouch : MoveThreshold;

    private static double LassoThresholdFor(PointerEventArgs e)
        => e.Pointer.Type == PointerType.Touch ? LassoThresholdTouch : LassoThreshold;

    /// <summary>
    /// Maps a canvas point into the element's unrotated frame, defaulting to the center pivot when
    /// the element has none.
    /// </summary>
    internal static Domain.Point2D UnrotatePoint(
        Domain.Point2D p,
        Domain.Rect2D bounds,
        float rotationDeg,
        Domain.Point2D? pivot = null)
        => Domain.ElementTransformGeometry.ToAuthoredPoint(
            p,
            bounds,
            pivot ?? Domain.ElementTransformGeometry.CenterPivot,
            rotationDeg);

    public SelectionToolState(SceneCanvas canvas) : base(canvas) { }

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        // Only one pointer owns the drag/lasso at a time.
        if (_activePointerId != null) return;
        // The two-finger marquee is only offered to a touch press that starts with an empty
        // selection.
        _canBeginRectangle = e.Pointer.Type == PointerType.Touch && Canvas._selection.Count == 0;
        _pointerPosition = pos;

        // Claimed before hit testing so every exit below except the double-click path leaves this
        // pointer as owner.
        _activePointerId = e.Pointer.Id;

        var hit = HitTestSelectableElement(pos);
        Canvas.SetHoveredElement(e.Pointer, hit);
        if (hit is not null)
        {
            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.Hand);
            var anchor = ResolveCalloutTextHit(hit, pos);
            // A double-click on text or on a callout text slot starts editing instead of a drag,
            // and releases pointer ownership so the next press is accepted.
            if (e.ClickCount == 2 && (hit.Type == ElementType.Text || anchor != GeometricCalloutAnchor.None))
            {
                _isDragging = false;
                Canvas._isDragging = false;
                _activePointerId = null;
                Canvas.StartTextEditing(hit, anchor);
                return;
            }
            var members = GroupMembers(hit);
            // Shift or Ctrl toggles the whole group: if the clicked element is selected, all its
            // group mates are removed, otherwise the missing ones are added.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (Canvas._selection.Contains(hit))
                    foreach (var m in members) Canvas._selection.Remove(m);
                else
                    foreach (var m in members) if (!Canvas._selection.Contains(m)) Canvas._selection.Add(m);
            }
            else if (!Canvas._selection.Contains(hit))
            {
                Canvas._selection.Set(members);
            }
            // Begin element drag (selection state preserved).
            _isDragging = true;
            _moveStarted = false;
            _movableElements = null;
            _dragStart = pos;
            Canvas._isDragging = true;
            Canvas._dragStartPoint = pos;
        }
        else
        {
            Canvas.SetInteractionCursor(e.Pointer, null);
            _moveStarted = false;
            _movableElements = null;
            // Touch empty-space press → start marquee selection. Keep the existing
            // empty-space behavior for mouse and pen, but preserve a multi-touch group
            // selection until this one-finger pointer proves it is not a pinch.
            bool retainForPotentialTouchGroupPinch =
                e.Pointer.Type == PointerType.Touch &&
                Canvas.GetSelectionPinchEligibilityBounds() != null;
            // Shift or Ctrl keeps the existing selection so the marquee can add to it on release.
            bool additiveMarquee =
                e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
            _preserveSelectionForPotentialGroupPinch = retainForPotentialTouchGroupPinch && !additiveMarquee;
            if (!retainForPotentialTouchGroupPinch && !additiveMarquee)
                Canvas._selection.Clear();
            _lassoStart = pos;
            Canvas._selectionStartPoint = pos;
        }
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        // Ignore MouseMove from a pointer that does not own the drag.
        if (_activePointerId != null
            && e.Pointer.Id != _activePointerId)
            return;
        _pointerPosition = pos;

        if (_isDragging && Canvas._selection.Count > 0)
        {
            var dx = pos.X - _dragStart.X;
            var dy = pos.Y - _dragStart.Y;

            if (!_moveStarted)
            {
                // Threshold check: require more than the pointer's move threshold before moving
                if (Math.Abs(dx) <= MoveThresholdFor(e) && Math.Abs(dy) <= MoveThresholdFor(e))
                {
                    Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.Hand);
                    return;
                }

                // Locked elements are filtered out once, at threshold crossing; if everything
                // selected is locked no move starts and the cursor stays a hand.
                _movableElements = [.. Canvas._selection.Selected.Where(element => !element.IsLocked)];
                if (_movableElements.Count == 0)
                {
                    Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.Hand);
                    return;
                }

                _moveStarted = true;
                // The operation scope is opened once per drag so the whole drag undoes as one
                // step.
                if (_moveScope is null && Canvas.OperationScopes is not null && Canvas.Scene is not null)
                    _moveScope = Canvas.OperationScopes.BeginMoveOperation(Canvas.Scene, _movableElements);
            }

            Canvas.SetInteractionCursor(e.Pointer, StandardCursorType.SizeAll);

            if (dx != 0 || dy != 0)
            {
                // The delta is relative to the previous move, not the press point, because
                // _dragStart is advanced after each applied step.
                var delta = new Vector2D(dx, dy);
                foreach (var el in _movableElements!)
                {
                    // Locked elements are not movable.
                    if (el.IsLocked) continue;
                    el.Move(delta);
                }
                _dragStart = pos;
                // Without a scope, position changes go through the canvas debounce instead.
                if (_moveScope is null)
                    Canvas.DebounceMoveScale(
                        SceneElementChangeType.Position, _movableElements);

                Canvas.MarkMutationOccurred();
                Canvas.InvalidateVisual();
            }
        }
        else if (_lassoStart != null)
        {
            // Touch lasso pre-claim: pointer-down stored the anchor; on threshold cross
            // promote to a live lasso (started-with-empty-space → live drag).
            Canvas.SetInteractionCursor(e.Pointer, null);
            var start = _lassoStart.Value;
            double dx = Math.Abs(pos.X - start.X);
            double dy = Math.Abs(pos.Y - start.Y);
            // Until either axis passes the threshold no rectangle is shown, so a tap on empty
            // space never starts a marquee.
            if (dx > LassoThresholdFor(e) || dy > LassoThresholdFor(e))
            {
                // Crossed threshold — from here on, the `Canvas._selectionRect` path drives feedback.
                if (_preserveSelectionForPotentialGroupPinch)
                {
                    Canvas._selection.Clear();
                    _preserveSelectionForPotentialGroupPinch = false;
                }
                var rect = new Avalonia.Rect(
                    Math.Min(start.X, pos.X), Math.Min(start.Y, pos.Y),
                    Math.Abs(pos.X - start.X), Math.Abs(pos.Y - start.Y));
                Canvas.SetSelectionRect(rect);
                Canvas.InvalidateVisual();
            }
        }
        else
        {
            var hit = HitTestSelectableElement(pos);
            Canvas.SetHoveredElement(e.Pointer, hit);
            Canvas.SetInteractionCursor(e.Pointer, hit is not null ? StandardCursorType.Hand : null);
        }
    }

    /// <summary>
    /// If the element is a callout (Bubble or Rectangle with
    /// <see cref="GeometricProperties.HasCallout"/>) and the point lies inside one of its stored
    /// text-bounds rects, return the slot that was hit so a double-click can route into editing.
    /// The point is tested in authored (unrotated) coordinates: when the element is rotated it
    /// is inverse-rotated around the element's pivot first.
    /// </summary>
    private GeometricCalloutAnchor ResolveCalloutTextHit(SceneElement element, Point pos)
    {
        // Only bubbles and rectangles with a callout have text slots; everything else reports
        // None.
        if (element.Type is not (ElementType.Bubble or ElementType.Rectangle)
            || element.Properties is not GeometricProperties props
            || !props.HasCallout)
            return GeometricCalloutAnchor.None;

        var docPoint = new Domain.Point2D(pos.X, pos.Y);
        if (element.Rotation != 0f)
            docPoint = UnrotatePoint(
                docPoint,
                Canvas.ResolveInteractionBounds(element),
                element.Rotation,
                element.Pivot);

        // Test the end slot first; it wins where both slots overlap.
        if (props.EndCalloutTextBounds.Contains(docPoint))
            return GeometricCalloutAnchor.End;

        if (props.StartCalloutTextBounds.Contains(docPoint))
            return GeometricCalloutAnchor.Start;

        return GeometricCalloutAnchor.None;
    }

    internal SceneElement[] GroupMembers(SceneElement el)
    {
        // An ungrouped element is its own group of one.
        if (el.GroupId is null) return [el];
        return [.. Canvas.Elements.Where(x => x.GroupId == el.GroupId)];
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        // Only the drag-owner pointer may release the drag/lasso.
        if (_activePointerId == null
            || e.Pointer.Id != _activePointerId.Value)
            return;

        // Releases from other pointers are ignored, so a second finger lifting never ends the
        // owner's drag.
        CompletePointerInteraction(e, pos);
    }

    /// <summary>
    /// Shared by single-pointer release and two-finger marquee completion; commits any selection
    /// rectangle and then resets all drag state.
    /// </summary>
    private void CompletePointerInteraction(PointerReleasedEventArgs e, Point pos)
    {
        // A touch empty-space drag preserves an eligible touch selection while the pointer
        // decides whether it is a pinch or a marquee. Reaching release without a marquee proves
        // it was a tap, so restore the ordinary empty-space touch behavior.
        if (_preserveSelectionForPotentialGroupPinch && Canvas._selectionRect == null)
            Canvas._selection.Clear();

        // Commit lasso selection
        if (Canvas._selectionRect is { } rect)
        {
            // The rectangle is already normalized to a non-negative width and height by whichever
            // path set it.
            var selRect = new Domain.Rect2D(rect.X, rect.Y, rect.Width, rect.Height);
            // We walk all visible elements (not just topmost under each pixel) — the rect
            // itself encodes "I want everything in my area." Visibility + lock + intersection
            // are the gates. Any hit with a GroupId extends to its group-mates so a marquee
            // across one group selects all of it.
            var hits = Canvas.Elements
                .Where(el =>
                {
                    if (!el.EffectiveIsVisible) return false;
                    // Locked elements don't count toward marquee selection. A
                    // marquee across a locked + unlocked pair selects only the unlocked one;
                    // a marquee where everything is locked selects nothing.
                    if (el.IsLocked) return false;
                    var elBounds = Canvas.ResolveInteractionBounds(el);
                    return elBounds.Intersects(selRect);
                })
                .ToList();
            // Walks backwards over the original hits only: group mates appended at the end lie
            // beyond the starting index and are not re-expanded. Locked group mates can be added
            // here.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                var el = hits[i];
                if (el.GroupId is not null)
                    foreach (var member in GroupMembers(el))
                        if (!hits.Contains(member)) hits.Add(member);
            }
            // An empty marquee leaves the selection unchanged here; for plain mouse presses it was
            // already cleared on press.
            if (hits.Count > 0)
            {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    // Union: preserve existing selection, add the rect's hits
                    foreach (var el in hits)
                        if (!Canvas._selection.Contains(el)) Canvas._selection.Add(el);
                }
                else
                {
                    // Replace: lasso defines a fresh selection
                    Canvas._selection.Set(hits);
                }
            }
        }

        // Cleanup
        _moveScope?.Dispose();
        _moveScope = null;
        _movableElements = null;

        _isDragging = false;
        _moveStarted = false;
        _lassoStart = null;
        _preserveSelectionForPotentialGroupPinch = false;
        _activePointerId = null;
        Canvas._isDragging = false;
        Canvas.SetSelectionRect(null);
        Canvas._selectionStartPoint = null;
        Canvas.SetInteractionCursor(
            e.Pointer,
            HitTestSelectableElement(pos) is not null ? StandardCursorType.Hand : null);
    }

    public override void OnDeactivated()
    {
        _areaPrimaryPointerId = null;
        _areaSecondaryPointerId = null;
        _areaCommitted = false;
        _canBeginRectangle = false;

        // Deactivation mid-drag rolls the move back, so switching tools never leaves a
        // half-applied move.
        _moveScope?.Rollback();
        _moveScope?.Dispose();
        _moveScope = null;
        _movableElements = null;

        _isDragging = false;
        _moveStarted = false;
        _lassoStart = null;
        _preserveSelectionForPotentialGroupPinch = false;
        _activePointerId = null;
        Canvas._isDragging = false;
        Canvas.SetSelectionRect(null);
        Canvas.SetHoveredElement(null);
        Canvas.SetInteractionCursor(null);
    }

    /// <summary>
    /// Second-finger half of the rectangle phase. A touch press that started on empty
    /// space with nothing selected accepts one additional touch; the two contacts then span
    /// the marquee rectangle.
    /// </summary>
    internal bool TryBeginRectangle(PointerPressedEventArgs e, Point pos)
    {
        // Needs a first touch pointer that still owns the gesture, a different second touch
        // pointer, no move in progress and no rectangle already running.
        if (!_canBeginRectangle || _activePointerId is null
            || e.Pointer.Id == _activePointerId
            || _moveStarted || HasRectangleSelection
            || e.Pointer.Type != PointerType.Touch)
            return false;

        // The first finger becomes the primary corner; its position keeps tracking through
        // _pointerPosition.
        _areaPrimaryPointerId = _activePointerId;
        _areaSecondaryPointerId = e.Pointer.Id;
        _areaSecondaryPosition = pos;
        _areaCommitted = false;
        _isDragging = false;
        Canvas._isDragging = false;
        // The pending single-finger lasso or drag is superseded, so the selection starts empty.
        Canvas._selection.Clear();
        e.Pointer.Capture(Canvas);
        UpdateRectanglePreview();
        return true;
    }

    internal bool TryUpdateRectangle(PointerEventArgs e, Point pos)
    {
        if (e.Pointer.Id != _areaPrimaryPointerId
            && e.Pointer.Id != _areaSecondaryPointerId)
            return false;
        if (_areaCommitted) return true;
        if (e.Pointer.Id == _areaPrimaryPointerId)
            _pointerPosition = pos;
        else
            _areaSecondaryPosition = pos;
        UpdateRectanglePreview();
        return true;
    }

    internal bool TryCompleteRectangle(PointerReleasedEventArgs e, Point pos)
    {
        // Applies the release position first so the commit uses the final corner.
        if (!TryUpdateRectangle(e, pos)) return false;
        if (!_areaCommitted)
        {
            // The first finger lifted commits the rectangle; the second finger's release only
            // clears its id.
            CompletePointerInteraction(e, pos);
            _areaCommitted = true;
        }

        if (e.Pointer.Id == _areaPrimaryPointerId)
            _areaPrimaryPointerId = null;
        else
            _areaSecondaryPointerId = null;
        // The rectangle phase ends only after both fingers are up.
        if (!HasRectangleSelection)
            _canBeginRectangle = false;
        return true;
    }

    private void UpdateRectanglePreview()
    {
        // Normalized so either finger can be any corner; fingers at (10,40) and (30,20) give x 10,
        // y 20, width 20, height 20.
        var rect = new Rect(
            Math.Min(_pointerPosition.X, _areaSecondaryPosition.X),
            Math.Min(_pointerPosition.Y, _areaSecondaryPosition.Y),
            Math.Abs(_pointerPosition.X - _areaSecondaryPosition.X),
            Math.Abs(_pointerPosition.Y - _areaSecondaryPosition.Y));
        Canvas.SetSelectionRect(rect);
        Canvas.InvalidateVisual();
    }

    // Bounds-based hit test used for selection and hover: returns the visually topmost
    // visible, unlocked element whose interaction bounds (tested in unrotated coordinates
    // around its pivot) and clip region contain the point.
    internal SceneElement? HitTestSelectableElement(Point pos)
    {
        var elements = Canvas.Elements;
        var docPoint = new Domain.Point2D(pos.X, pos.Y);
        SceneElement? best = null;
        // Scans from the end and keeps a candidate only if it is visually above the current best,
        // so the result does not depend on list order alone.
        for (int i = elements.Count - 1; i >= 0; i--)
        {
            var el = elements[i];
            if (!el.EffectiveIsVisible || el.IsLocked) continue;
            var effectiveBounds = Canvas.ResolveInteractionBounds(el);
            var testPoint = el.Rotation != 0f
                ? UnrotatePoint(docPoint, effectiveBounds, el.Rotation, el.Pivot)
                : docPoint;
            if (!effectiveBounds.Contains(testPoint)) continue;
            // Clips are tested in the same unrotated point as the bounds, against the element's
            // own bounds.
            if (!el.Clips.Contains(testPoint, el.Bounds)) continue;
            if (!SceneCanvas.IsVisuallyAbove(el, best)) continue;
            best = el;
        }

        return best;
    }

}
