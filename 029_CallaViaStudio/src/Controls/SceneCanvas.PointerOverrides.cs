/*
 * Routes Avalonia pointer and wheel events for the canvas through a fixed priority chain. The
 * chain runs through routing acceptance, coordinate mapping, animation picking, overlays,
 * four-finger tracking, per-tool exclusivity checks and the multi-touch tracker, and ends with
 * either the physical eraser tool or the current tool. Press, move and release share
 * `_multiTouch`, `_physicalEraserPointerIds`, `_rejectedPointerIds`, `_activeStrokes` and the
 * gesture arbiter state, so a pointer refused at press time is swallowed on move and cleared on
 * release. Release finishes owned pointers in a `finally` block and raises
 * `SwipeNavigationRequested` when the arbiter yields a navigation result. When nothing else
 * consumes the wheel, it scales the current selection around the cursor.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// Each early return marks the event handled and stops the chain, so the order of the checks
    /// below decides which consumer wins a press. Pointers refused here go through
    /// RejectOwnedPointerUntilRelease rather than being ignored, so their later move and up events
    /// are swallowed too.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        RecordRoutedPointerDiagnostic("down", e);
        // Focus is taken only outside text editing so that the press does not pull focus from an
        // open editor before the draft is committed below.
        if (!IsTextEditing) Focus();
        // The press binds the pointer to a source; move and release only look it up with
        // TryGetPointerSource and give up when no binding exists.
        var source = BindPointerSource(e.Pointer);
        var routing = EvaluatePointerRouting(source);
        if (!routing.IsAccepted)
        {
            RecordRoutedPointerDiagnostic("down", e, source, reason: $"routing-rejected:{routing.RejectionReason}");
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }
        if (_editingDraft != null)
        {
            // If the draft cannot be committed, the press is refused and the editor stays open;
            // after a successful commit, focus returns to the canvas.
            if (!TryCommitTextEditor())
            {
                RejectOwnedPointerUntilRelease(e.Pointer);
                e.Handled = true;
                return;
            }
            Focus();
        }

        // Mapping needs both the control-relative position and the screen position; a failed
        // mapping refuses the pointer for its whole press-to-release lifetime.
        if (!TryMapPointerPosition(source, e.GetPosition(this), GetPointerScreenPosition(e), out var pos))
        {
            RecordRoutedPointerDiagnostic("down", e, source, reason: "coordinate-mapping-failed");
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        if (TryBeginAnimationPick(e, source, pos)) return;

        if (_radialDrawingMenuOverlay.IsActive)
        {
            _radialDrawingMenuOverlay.OnPointerPressed(e, pos);
            e.Handled = true;
            return;
        }

        // The element controls overlay only sees a press when no contact is tracked yet and the
        // interact tool is not running a browser touch, so a second finger never grabs a handle.
        if (_multiTouch.Count == 0
            && _currentTool is not InteractToolState { HasBrowserTouchContacts: true }
            && _elementControlsOverlay.OnPointerPressed(e, pos))
        {
            PublishInteractionState();
            return;
        }

        // The value is true for any pointer that arrives while the tracker is empty, which
        // includes the first touch contact, not only pens and mice.
        var isPenOrMouse = _multiTouch.Count == 0;
        UpdateToolAreaIndicator(e.Pointer.Id, pos, isPenOrMouse);

        ShowTouchIndicator(source, e.Pointer.Id, pos);

        if (ShouldTrackRoutedFourFingerGesture(source)
            && _currentTool is not InteractToolState { HasBrowserTouchContacts: true })
            TrackFourFingerDown(source, GetPointerScreenPosition(e), pos);
        RecordRoutedPointerDiagnostic(
            "down",
            e,
            source,
            pos,
            "mapped-and-tracked");

        // Once the four-finger hold is armed, every further press only claims the menu candidate
        // and reaches no tool.
        if (_fourFingerHoldGesture.IsArmed)
        {
            ClaimFourFingerMenuCandidate();
            e.Handled = true;
            return;
        }

        // 1) 物理橡皮
        var props = e.GetCurrentPoint(this).Properties;
        // The second line discounts this pointer's own entry. With the set {7}, pointer 7 gives 1
        // > 1, which is false; pointer 9 gives 1 > 0, which is true, so another eraser is already
        // active.
        var physicalEraserOwner = _physicalEraserPointerIds.Contains(e.Pointer.Id);
        var alreadyHasPhysicalEraser = _physicalEraserPointerIds.Count > (physicalEraserOwner ? 1 : 0);
        var startsPhysicalEraser =
            physicalEraserOwner || props.IsEraser || props.IsInverted;
        if (startsPhysicalEraser)
        {
            // The id is added before the exclusivity checks below, which can still remove it again
            // at the second-eraser check.
            _physicalEraserPointerIds.Add(e.Pointer.Id);
            UpdateToolAreaIndicator(e.Pointer.Id, pos, isPenOrMouse);
        }

        // 2) 矢量橡皮整段删除快捷：右键某个元素 => 直接删这一段矢量
        if (props.IsRightButtonPressed
            && _currentTool is VectorEraserToolState { } wholeElementEraser
            && wholeElementEraser.TryEraseWholeElement(pos))
        {
            CompleteOwnedPointer(e.Pointer);
            e.Handled = true;
            PublishInteractionState();
            return;
        }

        // While a stroke is in progress, only pointers that already own a stroke may press; a new
        // pointer is refused instead of starting a parallel stroke.
        if (_currentTool is StrokeToolState && _activeStrokes.Count > 0
            && !_activeStrokes.ContainsKey(e.Pointer.Id))
        {
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        // A single-pointer creation tool that is already driven by one pointer refuses every other
        // pointer id.
        if (_currentTool is ISinglePointerCreationTool
            {
                ActivePointerId: not null and var activePointerId
            } && activePointerId != e.Pointer.Id)
        {
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        if (_currentTool is SelectionToolState selectionTool)
        {
            // A second pointer cannot start or join a rectangle while one is already being
            // dragged.
            if (selectionTool.HasRectangleSelection)
            {
                RejectOwnedPointerUntilRelease(e.Pointer);
                e.Handled = true;
                return;
            }

            if (selectionTool.TryBeginRectangle(e, pos))
            {
                e.Handled = true;
                PublishInteractionState();
                return;
            }
        }

        // Once a selection move has started, only contacts already known to the tracker may press.
        if (_currentTool is SelectionToolState { HasStartedMove: true }
            && !_multiTouch.Contains(source.Contact))
        {
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        // Only one physical eraser may run at a time; removing the id added above keeps the set
        // limited to the eraser that was already active.
        if (alreadyHasPhysicalEraser)
        {
            if (startsPhysicalEraser)
            {
                _physicalEraserPointerIds.Remove(e.Pointer.Id);
            }
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        if (_currentTool is VectorEraserToolState { } vectorEraser
            && vectorEraser.TryBeginRectangle(e, pos))
        {
            e.Handled = true;
            PublishInteractionState();
            return;
        }

        // A right press during creation cancels it and switches back to the selection tool,
        // consuming the pointer so that no context menu opens.
        if (props.IsRightButtonPressed
            && _currentTool is ICancelableCreationTool { } creationTool
            && creationTool.CancelCreation())
        {
            SetTool(InkTool.Selection);
            CompleteOwnedPointer(e.Pointer);
            e.Handled = true;
            return;
        }

        // A right press on an unselected element selects it (with its group), as a left press
        // would, so the menu acts on it; a press on the selection keeps it.
        if (props.IsRightButtonPressed && _currentTool is SelectionToolState selectMenuTool
            && selectMenuTool.HitTestSelectableElement(pos) is { } menuHit && !_selection.Contains(menuHit))
            _selection.Set(selectMenuTool.GroupMembers(menuHit));

        if (props.IsRightButtonPressed && ShowCanvasContextMenu(pos))
        {
            CompleteOwnedPointer(e.Pointer);
            e.Handled = true;
            return;
        }

        // Registration with the multi-touch tracker comes after all tool checks, so a contact
        // refused above is never counted toward gestures.
        var multiTouch = _multiTouch.PointerDown(source.Contact, pos);
        if (!multiTouch.IsAccepted)
        {
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            PublishInteractionState(false);
            return;
        }
        PublishInteractionState(false);
        // A browser touch starts only for the sole contact, or joins one already running; starting
        // it also drops any pending four-finger menu gesture.
        if (_currentTool is InteractToolState interactTool
            && (_multiTouch.Count == 1 || interactTool.HasBrowserTouchContacts)
            && interactTool.TryBeginBrowserTouch(e, pos))
        {
            ResetFourFingerMenuGesture();
            PublishInteractionState();
            return;
        }

        // On entering gesture mode, the single-pointer tool gesture is abandoned while its
        // pointers are kept and captured, and the pinch baseline and side-effect flag are reset.
        // Without a frame, the arbiter is cancelled instead of starting a gesture.
        if (multiTouch.EnteredGestureMode)
        {
            CancelSinglePointerToolGesturePreservingPointers();
            CaptureGestureOwnedPointers();
            _lastPinchScale = 1;
            _gestureSideEffectsCompleted = false;
            if (_multiTouch.TryGetGestureFrame(out var frame))
                StartSemanticGesture(source, frame);
            else
                _gestureArbiter.Cancel();
            PublishInteractionState();
            return;
        }
        // Further contacts in a gesture-owned sequence only get captured. The third contact can
        // start the three-finger swipe when EnableTwoFingerSwipeNavigation is set and no selection
        // pinch is rotating.
        if (_multiTouch.IsGestureOwnedSequence)
        {
            if (_multiTouch.Count == 3
                && EnableTwoFingerSwipeNavigation
                && _selectionPinchSession?.IsRotationActive != true)
                StartThreeFingerSwipeGesture();
            e.Pointer.Capture(this);
            e.Handled = true;
            PublishInteractionState();
            return;
        }

        // 3) 普通工具 / 物理橡皮
        if (_physicalEraserPointerIds.Contains(e.Pointer.Id))
        {
            // A physical eraser pointer bypasses the overlays, animation triggers and the current
            // tool entirely.
            _physicalEraserTool.OnPointerPressed(e, pos);
        }
        else
        {
            // Overlays get the press first, then animation triggers, and only then the current
            // tool.
            if (_overlays.OnPointerPressed(e, pos))
            {
                PublishInteractionState();
                return;
            }
            if (TryBeginAnimationTrigger(e, source, pos))
                return;
            _currentTool?.OnPointerPressed(e, pos);
        }
        PublishInteractionState();
        InvalidateVisual();
    }

    /// <summary>
    /// The move handler mirrors the press chain. Routing or mapping failures mid-sequence cancel
    /// the whole interaction when the contact is tracked, because a gesture cannot continue with a
    /// lost finger.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        RecordRoutedPointerDiagnostic("move", e);
        // Rejected pointers still move their touch indicator and feed four-finger tracking, so a
        // refused touch can count toward the four-finger gesture; the event is always marked
        // handled.
        if (_rejectedPointerIds.Contains(e.Pointer.Id))
        {
            if (TryGetPointerSource(e.Pointer, out var rejectedSource)
                && TryMapPointerPosition(rejectedSource, e.GetPosition(this), GetPointerScreenPosition(e), out var rejectedPosition))
            {
                UpdateTouchIndicator(e.Pointer.Id, rejectedPosition);
                if (ShouldTrackRoutedFourFingerGesture(rejectedSource))
                    TrackFourFingerMove(
                        rejectedSource,
                        GetPointerScreenPosition(e),
                        rejectedPosition);
                RecordRoutedPointerDiagnostic(
                    "move",
                    e,
                    rejectedSource,
                    rejectedPosition,
                    "rejected-but-gesture-tracked");
            }
            e.Handled = true;
            return;
        }
        if (!TryGetPointerSource(e.Pointer, out var source))
        {
            // A pointer the canvas owns but can no longer resolve cancels everything and marks its
            // pointers rejected, without touching pointer capture.
            if (OwnsPointer(e.Pointer))
                CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
            e.Handled = true;
            return;
        }
        var routing = EvaluatePointerRouting(source);
        if (!routing.IsAccepted)
        {
            RecordRoutedPointerDiagnostic("move", e, source, reason: $"routing-rejected:{routing.RejectionReason}");
            if (_multiTouch.Contains(source.Contact))
                CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }
        if (!TryMapPointerPosition(source, e.GetPosition(this), GetPointerScreenPosition(e), out var pos))
        {
            RecordRoutedPointerDiagnostic("move", e, source, reason: "coordinate-mapping-failed");
            if (_multiTouch.Contains(source.Contact))
                CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
            RejectOwnedPointerUntilRelease(e.Pointer);
            e.Handled = true;
            return;
        }

        if (_radialDrawingMenuOverlay.IsActive)
        {
            _radialDrawingMenuOverlay.OnPointerMoved(e, pos);
            e.Handled = true;
            return;
        }

        // Animation handling runs ahead of the rectangle, browser-touch and tool paths.
        if (HandleAnimationPointerMove(e, pos)) return;

        // The two tool types are exclusive, so at most one rectangle update runs; a consumed
        // update repaints at once.
        if (_currentTool is SelectionToolState selMove && selMove.TryUpdateRectangle(e, pos)
            || _currentTool is VectorEraserToolState vecEraseMove && vecEraseMove.TryUpdateRectangle(e, pos))
        {
            UpdateTouchIndicator(e.Pointer.Id, pos);
            e.Handled = true;
            InvalidateVisual();
            return;
        }

        if (_currentTool is InteractToolState interactMove
            && interactMove.OwnsBrowserTouch(e.Pointer))
        {
            // The tracker is still updated for browser touches so its contact positions stay
            // current, but the event is not marked handled here.
            _multiTouch.PointerMove(source.Contact, pos);
            UpdateTouchIndicator(e.Pointer.Id, pos);
            interactMove.OnPointerMoved(e, pos);
            return;
        }

        if (!_radialDrawingMenuOverlay.IsActive && _elementControlsOverlay.OnPointerMoved(e, pos))
        {
            return;
        }

        var gestureChanged = _multiTouch.PointerMove(source.Contact, pos);
        UpdateTouchIndicator(e.Pointer.Id, pos);
        UpdateToolAreaIndicator(e.Pointer.Id, pos, claimPointer: false);
        if (ShouldTrackRoutedFourFingerGesture(source))
            TrackFourFingerMove(source, GetPointerScreenPosition(e), pos);
        RecordRoutedPointerDiagnostic(
            "move",
            e,
            source,
            pos,
            "mapped-and-tracked");

        if (_fourFingerHoldGesture.IsArmed)
        {
            e.Handled = true;
            return;
        }

        if (gestureChanged && _multiTouch.IsGestureOwnedSequence)
        {
            if (_multiTouch.TryGetGestureFrame(out var frame))
                UpdateSemanticGesture(frame);
            e.Handled = true;
            return;
        }

        // When PointerMove returns false, the event is swallowed unless it is a mouse move with no
        // buttons pressed. For example, a touch or a left-dragging mouse stops here, while a
        // hovering mouse reaches overlays and tools.
        var props = e.GetCurrentPoint(this).Properties;
        var physicalButtonIsPressed = props.IsLeftButtonPressed
            || props.IsMiddleButtonPressed
            || props.IsRightButtonPressed
            || props.IsXButton1Pressed
            || props.IsXButton2Pressed;
        if (!gestureChanged
            && (source.Kind != ScenePointerKind.Mouse || physicalButtonIsPressed))
        {
            e.Handled = true;
            return;
        }

        // 物理橡皮走它自己的 Eraser 工具
        if (_physicalEraserPointerIds.Contains(e.Pointer.Id))
        {
            _physicalEraserTool.OnPointerMoved(e, pos);
        }
        else
        {
            // An overlay that consumes the move returns before the repaint check below.
            if (_overlays.OnPointerMoved(e, pos)) return;
            if (_currentTool is StrokeToolState strokeTool)
                DispatchStrokePointerMoved(strokeTool, e, source, pos);
            else
                _currentTool?.OnPointerMoved(e, pos);
        }

        // The repaint is requested only while a drag, selection rectangle, stroke or tool-area
        // indicator is visible, which avoids redraws on idle hover.
        if (_isDragging || _selectionRect != null || _activeStrokes.Count > 0 || _toolAreaOverlay.IsActive) InvalidateVisual();
    }

    /// <summary>
    /// Pointers with a recorded physical screen position take the single-sample path. All others
    /// replay the coalesced intermediate points, each with its own simulated pressure, and publish
    /// one stroke mutation if any sample started stroke work.
    /// </summary>
    private void DispatchStrokePointerMoved(
        StrokeToolState strokeTool,
        PointerEventArgs e,
        ScenePointerSource source,
        Avalonia.Point currentPosition)
    {
        if (_physicalPointerScreenPositions.ContainsKey(e.Pointer.Id))
        {
            strokeTool.OnPointerMoved(e, currentPosition);
            return;
        }

        // Touch samples are collected relative to the top level (or to the canvas when there is
        // none) and then mapped like the main event; other devices use canvas-relative positions
        // directly.
        var coalesceVisual = source.Role == SceneInputDeviceRole.Touch ? _topLevel ?? (Visual)this : this;
        var points = e.GetIntermediatePoints(coalesceVisual);
        var started = false;
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            Avalonia.Point sourcePosition;
            if (source.Role == SceneInputDeviceRole.Touch)
            {
                // A true screen position can only be computed when the top level is a Window;
                // otherwise the point's own position is passed on as the screen position.
                var screenPosition = _topLevel is Window window
                    ? GetScreenPosition(window, point.Position)
                    : point.Position;
                // Samples that fail mapping are skipped, so if every touch sample fails, the move
                // changes nothing and nothing is published.
                if (!TryMapPointerPosition(
                        source,
                        point.Position,
                        screenPosition,
                        out sourcePosition))
                    continue;
            }
            else sourcePosition = point.Position;
            // Every coalesced sample shares e.Timestamp, so the sample index and count are passed
            // alongside it for each call.
            var simulatedPressure = strokeTool.UpdateSimulatedPressureCoalesced(
                e.Pointer.Id, e.Pointer.Type, sourcePosition, e.Timestamp, index, points.Count);
            started |= strokeTool.OnPointerMovedSample(
                e.Pointer.Id, e.Pointer.Type, sourcePosition, point.Properties.Pressure, simulatedPressure);
        }
        // An empty intermediate list falls back to the single-sample path with the event's mapped
        // position.
        if (points.Count == 0) strokeTool.OnPointerMoved(e, currentPosition);
        else if (started) strokeTool.PublishStrokeMutation();
    }

    /// <summary>
    /// Radial menu, animation hover and trigger target are cleared for every pointer type, whereas
    /// hover highlight and the tool-area indicator are cleared only for the mouse.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _animationPickerHover = null;
        _selectionOverlay.SetTriggerTarget(null, 0);
        _radialDrawingMenuOverlay.NotifyPointerExited(e.Pointer.Id);

        // 鼠标离开时清 hover 效果
        if (e.Pointer.Type == PointerType.Mouse)
        {
            SetHoveredElement(null);
            _toolAreaOverlay.Hide(e.Pointer.Id);
            // Tool-area ownership is dropped only when it belongs to the mouse that left.
            if (_toolAreaPointerId == e.Pointer.Id) _toolAreaPointerId = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Paths that return before the try block skip the finally block, so they do their own capture
    /// release and completion where needed.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        RecordRoutedPointerDiagnostic("up", e);

        _radialDrawingMenuOverlay.NotifyPointerReleased(e.Pointer.Id);

        var navigation = GestureNavigationResult.None;
        AnimationPointerCandidate? releasedAnimationPointer = null;
        var animationPointerReleased = false;
        // Removing the id ends the rejection that began at press or move; capture is released and
        // the pointer completed immediately.
        if (_rejectedPointerIds.Remove(e.Pointer.Id))
        {
            e.Pointer.Capture(null);
            CompleteOwnedPointer(e.Pointer);
            e.Handled = true;
            PublishInteractionState();
            return;
        }
        if (!TryGetPointerSource(e.Pointer, out var source))
        {
            if (OwnsPointer(e.Pointer))
                CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
            e.Handled = true;
            return;
        }
        // Every return inside try still runs the finally block, so CompleteOwnedPointer also
        // covers routing and mapping failures and all gesture paths.
        try
        {
            var routing = EvaluatePointerRouting(source);
            if (!routing.IsAccepted)
            {
                RecordRoutedPointerDiagnostic("up", e, source, reason: $"routing-rejected:{routing.RejectionReason}");
                if (_multiTouch.Contains(source.Contact))
                    CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
                e.Handled = true;
                return;
            }
            if (!TryMapPointerPosition(source, e.GetPosition(this), GetPointerScreenPosition(e), out var pos))
            {
                RecordRoutedPointerDiagnostic("up", e, source, reason: "coordinate-mapping-failed");
                if (_multiTouch.Contains(source.Contact))
                    CancelInteraction(updatePointerCapture: false, markPointersRejected: true);
                e.Handled = true;
                return;
            }
            RecordRoutedPointerDiagnostic("up", e, source, pos, "mapped");

            // The taken animation pointer is completed in the finally block, after
            // CompleteOwnedPointer and a state publish, rather than here.
            if (ReferenceEquals(_animationPointer?.Pointer, e.Pointer))
            {
                animationPointerReleased = true;
                releasedAnimationPointer = TakeAnimationPointer(e, pos);
                _multiTouch.PointerUp(source.Contact);
                e.Pointer.Capture(null);
                e.Handled = true;
                return;
            }

            if (_radialDrawingMenuOverlay.IsActive)
            {
                _radialDrawingMenuOverlay.OnPointerReleased(e, pos);
                e.Handled = true;
                PublishInteractionState();
                return;
            }

            if (_currentTool is InteractToolState interactRelease
                && interactRelease.OwnsBrowserTouch(e.Pointer))
            {
                _multiTouch.PointerUp(source.Contact);
                interactRelease.OnPointerReleased(e, pos);
                PublishInteractionState();
                return;
            }

            if (_elementControlsOverlay.OnPointerReleased(e, pos))
            {
                PublishInteractionState();
                return;
            }

            // A completed rectangle removes the contact from the tracker and releases capture
            // itself, since the tool path below is skipped.
            if (_currentTool is SelectionToolState selRelease && selRelease.TryCompleteRectangle(e, pos)
                || _currentTool is VectorEraserToolState vecERelease && vecERelease.TryCompleteRectangle(e, pos))
            {
                _multiTouch.PointerUp(source.Contact);
                e.Pointer.Capture(null);
                e.Handled = true;
                PublishInteractionState();
                InvalidateVisual();
                return;
            }

            // The final position is applied before PointerUp so the last gesture frame reflects
            // where the finger lifted; while swipe tracking owns the arbiter, no frame update is
            // sent.
            _multiTouch.PointerMove(source.Contact, pos);
            UpdateTouchIndicator(e.Pointer.Id, pos);
            if (_multiTouch.IsGestureOwnedSequence
                && _gestureArbiter.Owner != GestureOwner.SwipeTracking
                && _multiTouch.TryGetGestureFrame(out var releaseFrame))
                UpdateSemanticGesture(releaseFrame);
            var release = _multiTouch.PointerUp(source.Contact);
            e.Pointer.Capture(null);
            // Contacts the tracker never accepted end here with no tool notification.
            if (!release.WasTracked)
            {
                e.Handled = true;
                return;
            }
            if (release.GestureOwnedSequence)
            {
                // Lifting the third anchor during swipe tracking cancels the swipe.
                if (_gestureArbiter.Owner == GestureOwner.SwipeTracking
                    && _multiTouch.TryGetGestureFrame(out var swipeFrame)
                    && swipeFrame.ThirdAnchorReleased)
                    _gestureArbiter.Cancel();
                // The hint is read before the side effects run and decides both early completion
                // and whether navigation is kept.
                var hadAcceptedSwipe = _hasAcceptedSwipeHint;
                // Gesture side effects run once per sequence, on the first anchor release; the
                // flag is reset only when the sequence completes.
                if (release.ReleasedGestureAnchor && !_gestureSideEffectsCompleted)
                {
                    CompleteGestureSideEffects(false);
                    _gestureSideEffectsCompleted = true;
                }

                // An accepted, unrejected swipe ends the sequence at the first anchor lift. The
                // tracker is reset, gesture pointers are completed while rejected ones are kept,
                // and the arbiter treats the sequence as complete.
                var acceptedSwipeAfterRelease = release.ReleasedGestureAnchor
                    && _gestureArbiter.Owner == GestureOwner.SwipeTracking
                    && hadAcceptedSwipe
                    && !_gestureArbiter.IsRejected;
                if (acceptedSwipeAfterRelease)
                {
                    _multiTouch.ResetAll();
                    CompleteGesturePointersPreservingRejected();
                }

                navigation = _gestureArbiter.Release(
                    release.ReleasedGestureAnchor,
                    release.IsSequenceComplete || acceptedSwipeAfterRelease);
                // A swipe that never received an accepted hint yields no navigation even if the
                // arbiter returned one.
                if (_gestureArbiter.Owner == GestureOwner.SwipeTracking && !hadAcceptedSwipe)
                    navigation = GestureNavigationResult.None;
                // Pinch baseline, side-effect flag, swipe hint and feedback overlay are reset only
                // once the whole sequence is over.
                if (release.IsSequenceComplete || acceptedSwipeAfterRelease)
                {
                    _lastPinchScale = 1;
                    _gestureSideEffectsCompleted = false;
                    _hasAcceptedSwipeHint = false;
                    _swipeFeedbackOverlay.Hide();
                }
                e.Handled = true;
                PublishInteractionState();
                return;
            }

            // Releasing a physical eraser removes its id, which lets the next eraser press pass
            // the single-eraser check.
            if (_physicalEraserPointerIds.Remove(e.Pointer.Id))
            {
                _physicalEraserTool.OnPointerReleased(e, pos);
                PublishInteractionState();
                InvalidateVisual();
                return;
            }
            if (_overlays.OnPointerReleased(e, pos)) { PublishInteractionState(); return; }
            _currentTool?.OnPointerReleased(e, pos);
            PublishInteractionState();
            InvalidateVisual();
        }
        finally
        {
            // Completion runs first, then animation completion, then navigation, so the navigation
            // handler sees the pointer already released and the interaction state already
            // published.
            CompleteOwnedPointer(e.Pointer);
            if (animationPointerReleased)
            {
                PublishInteractionState();
                if (releasedAnimationPointer != null)
                    CompleteAnimationPointer(releasedAnimationPointer);
            }
            if (navigation != GestureNavigationResult.None)
            {
                PublishInteractionState();
                InvalidateVisual();
                SwipeNavigationRequested?.Invoke(this, navigation);
            }
        }
    }

    /// <summary>
    /// Wheel input is consumed in every case; it scales the selection only when no text edit,
    /// interactive tool, stroke or drag takes it and something is selected.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (IsTextEditing)
        {
            e.Handled = true;
            return;
        }

        if (_currentTool is IInteractiveInputTool interactiveTool
            && interactiveTool.OnWheel(e, e.GetPosition(this)))
        {
            e.Handled = true;
            return;
        }

        if (_activeStrokes.Count > 0 || _isDragging) { e.Handled = true; return; }
        if (_selection.Selected.Count == 0) { e.Handled = true; return; }

        var center = e.GetPosition(this);
        // Each wheel notch changes the scale by ten percent: Delta.Y 1 gives 1.1, -1 gives 0.9,
        // and 2 gives 1.2.
        var delta = 1.0 + e.Delta.Y * 0.1;   // 上滚放大 / 下滚缩小
        // The scale scope is set up before scaling, so the change is made within it; the center is
        // the raw canvas position and does not go through TryMapPointerPosition.
        EnsureWheelScaleScope();
        ScaleSelection(delta, new Point2D(center.X, center.Y));
        e.Handled = true;
    }
}
