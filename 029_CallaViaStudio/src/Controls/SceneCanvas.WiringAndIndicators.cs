/*
 * Connects the canvas to its services, input routing and animation playback, picks the topmost hit
 * element, and maps external handwriting positions through a calibration transform. It also draws
 * the touch-contact and tool-area indicators and mirrors them, in coordinates normalized to the
 * canvas size, into the shared ProjectionOverlayState.Instance. A four-finger hold runs in stages:
 * touch down, move and up events feed _fourFingerHoldGesture and start or stop
 * _fourFingerHoldTimer, and a timer tick that recognizes the hold opens the radial drawing menu.
 * Once claimed, the chord's pointers are added to _rejectedPointerIds and captured, so they stop
 * driving tools and gestures. Methods that replace a calibration, tracker or routing mode cancel
 * any interaction in progress first.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    public bool EnableSelectionPinchGesture
    {
        get => _enableSelectionPinchGesture;
        set => _enableSelectionPinchGesture = value;
    }

    public bool EnableTwoFingerSwipeNavigation
    {
        get => _enableTwoFingerSwipeNavigation;
        set => _enableTwoFingerSwipeNavigation = value;
    }

    public bool EnableTwoFingerRotationGesture
    {
        get => _enableTwoFingerRotationGesture;
        set => _enableTwoFingerRotationGesture = value;
    }

    /// <summary>
    /// These three properties are backed by AvaloniaProperty fields, so they can be set through
    /// bindings as well as directly.
    /// </summary>
    public ITimeSource? AnimationTimeSource
    {
        get => GetValue(AnimationTimeSourceProperty);
        set => SetValue(AnimationTimeSourceProperty, value);
    }

    public SceneAnimationStore? AnimationStore
    {
        get => GetValue(AnimationStoreProperty);
        set => SetValue(AnimationStoreProperty, value);
    }

    public AnimationPlaybackController? PlaybackController
    {
        get => GetValue(PlaybackControllerProperty);
        set => SetValue(PlaybackControllerProperty, value);
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        // The controller's last tick comes from its disposal, which may run off the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) { Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPlaybackTick(sender, e)); return; }
        RefreshAnimationPickerHover();
        // ActiveBrowserChanged is raised on every tick while a browser element is active, so
        // listeners can follow animated values during playback.
        if (ActiveBrowserElement is not null) ActiveBrowserChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    internal CallaVia.Studio.Domain.Rect2D ResolveInteractionBounds(
        CallaVia.Studio.Domain.Elements.SceneElement element)
    {
        return element.Bounds;
    }

    internal bool TryResolveTopmostUnlockedElement(
        Avalonia.Point position,
        out CallaVia.Studio.Domain.Elements.SceneElement? element)
    {
        var point = new CallaVia.Studio.Domain.Point2D(position.X, position.Y);
        CallaVia.Studio.Domain.Elements.SceneElement? best = null;
        var elements = Elements;
        // Walks from the last element to the first and keeps the best match seen so far. Because
        // IsVisuallyAbove needs a strictly higher rank, a tie keeps the element with the higher
        // index. Example: two hits with equal LayerHint and ZIndex 3 at indexes 5 and 0 resolve to
        // index 5.
        for (var index = elements.Count - 1; index >= 0; index--)
        {
            var candidate = elements[index];
            // Converts the pointer into the candidate's unrotated, authored space, so the bounds
            // and clip tests below work for rotated elements.
            var authored = CallaVia.Studio.Domain.ElementTransformGeometry.ToAuthoredPoint(
                point,
                candidate.Bounds,
                candidate.Pivot,
                candidate.Rotation);
            if (!candidate.EffectiveIsVisible || candidate.IsLocked)
                continue;
            if (!ResolveInteractionBounds(candidate).Contains(authored))
                continue;
            // A point inside the bounds still misses if the element's clips exclude it.
            if (!candidate.Clips.Contains(authored, candidate.Bounds))
                continue;
            if (!IsVisuallyAbove(candidate, best))
                continue;
            best = candidate;
        }
        element = best;
        return best is not null;
    }

    internal void SetHoveredElement(CallaVia.Studio.Domain.Elements.SceneElement? element)
    {
        // Repaints only when the overlay reports that the hovered element actually changed.
        if (!_selectionOverlay.SetHoveredElement(element)) return;
        InvalidateVisual();
    }

    internal void SetHoveredElement(Avalonia.Input.IPointer pointer, CallaVia.Studio.Domain.Elements.SceneElement? element)
    {
        // Only a mouse changes hover, so touch and pen contacts never leave a hover highlight
        // behind.
        if (pointer.Type == Avalonia.Input.PointerType.Mouse)
        {
            SetHoveredElement(element);
        }
    }

    internal static bool IsVisuallyAbove(
        CallaVia.Studio.Domain.Elements.SceneElement candidate,
        CallaVia.Studio.Domain.Elements.SceneElement? currentTop)
    {
        // LayerHint is compared first and ZIndex only breaks ties within a layer. Example:
        // LayerHint 2 with ZIndex 0 beats LayerHint 1 with ZIndex 99.
        if (currentTop is null) return true;
        if (candidate.LayerHint != currentTop.LayerHint)
            return candidate.LayerHint > currentTop.LayerHint;
        return candidate.ZIndex > currentTop.ZIndex;
    }

    internal CallaVia.Studio.Domain.Rect2D ResolveRenderBounds(CallaVia.Studio.Domain.Elements.SceneElement element)
    {
        // Takes the bounds from the pose resolved for the editing audience rather than from
        // element.Bounds, which hit-testing above uses.
        return ResolveDisplayedPose(
            element,
            CallaVia.Studio.Domain.Animations.SceneRenderAudience.Editing).Bounds;
    }

    private void OnPlaybackControllerChanged()
    {
        // Removing the old handler first stops ticks from a replaced controller from reaching this
        // canvas. While domain bindings are detached, no controller is subscribed even if one is
        // set.
        if (_subscribedPlayback is not null) _subscribedPlayback.Tick -= OnPlaybackTick;
        _subscribedPlayback = _domainBindingsDetached ? null : PlaybackController;
        if (_subscribedPlayback is not null) _subscribedPlayback.Tick += OnPlaybackTick;
    }

    internal DrawingSettings DrawingSettings { get; private set; } = null!;

    internal SceneElement? EditingElement => _editingElement;

    internal bool IsTextEditing => _editingTextBox is not null;

    /// <summary>
    /// 注入标定变换。仅 null/IsValid==false 视为清除；变化时（含清除）取消进行中的 gesture。
    /// </summary>
    public void SetCalibrationTransform(ICalibrationTransform? transform)
    {
        var effective = transform is not null && transform.IsValid ? transform : null;
        if (ReferenceEquals(_calibrationTransform, effective))
            return;
        // Any gesture in progress is cancelled and its pointers released, so points mapped under
        // the old transform are not mixed with points mapped under the new one.
        if (HasActiveGesture || CurrentToolOwnsExternalInputLease)
            CancelInteraction(restoreOriginal: false, commitOpen: false, releasePointers: true);
        _calibrationTransform = effective;
    }

    public ISceneOperationScopes? OperationScopes => _operationScopes;
    public IUndoableSceneOperations? UndoableOps => _undoableOps;

    public void WireServices(
        ISceneOperationScopes operationScopes,
        IUndoableSceneOperations undoableOps,
        CallaVia.Studio.ViewModels.Animation.AnimationTimelineViewModel? animationTimeline = null)
    {
        if (animationTimeline is not null)
        {
            // When a timeline is given, the scopes are wrapped, and that wrapper is what the
            // canvas and both overlays receive.
            operationScopes = new CallaVia.Studio.Services.AnimationAuthoringScopes(
                operationScopes,
                animationTimeline);
        }
        _operationScopes = operationScopes ?? throw new ArgumentNullException(nameof(operationScopes));
        _undoableOps = undoableOps ?? throw new ArgumentNullException(nameof(undoableOps));
        _transformOverlay.OperationScopes = operationScopes;
        // The overlays get a lambda rather than the scene itself, so they always read the current
        // _scene even after it is replaced.
        _transformOverlay.SceneAccessor = () => _scene;
        _selectionOverlay.OperationScopes = operationScopes;
        _selectionOverlay.SceneAccessor = () => _scene;
    }

    internal void WireTextEditing(RichTextEditingCoordinator? coordinator)
    {
        // Wiring the same coordinator again is a no-op, so an editing session in progress survives
        // repeated calls.
        if (ReferenceEquals(_textEditingCoordinator, coordinator))
            return;
        // Local editing stops before the event handlers move to the new coordinator, so the old
        // coordinator never hears about this canvas's draft again.
        StopTextEditing(false);
        if (_textEditingCoordinator is not null)
            _textEditingCoordinator.ActiveChanged -= OnTextEditingSessionChanged;
        _textEditingCoordinator = coordinator;
        if (coordinator is not null)
            coordinator.ActiveChanged += OnTextEditingSessionChanged;
        EnsureActiveRichTextView();
    }

    private void OnTextEditingSessionChanged(object? sender, EventArgs e)
    {
        // When the coordinator's active session is no longer this canvas's draft, another editor
        // has taken over and the local text box is closed.
        if (_editingDraft is not null &&
            !ReferenceEquals(_textEditingCoordinator?.Active, _editingDraft))
        {
            StopTextEditing(false);
        }
        EnsureActiveRichTextView();
    }

    internal void WireInteractionGate(SceneInteractionGate? interactionGate)
    {
        if (ReferenceEquals(_interactionGate, interactionGate))
        {
            // Re-wiring the same gate only forces a fresh publish of the current state.
            PublishInteractionState(force: true);
            return;
        }

        // The outgoing gate is told that no gesture is active, so it does not stay stuck in the
        // gesture state after it is swapped out.
        _interactionGate?.ReportGestureState(false);
        _interactionGate = interactionGate;
        // Clearing the last published state makes the forced publish deliver the full state to the
        // new gate.
        _lastPublishedInteractionState = null;
        PublishInteractionState(force: true);
    }

    internal void WireSwipeNavigationAvailability(
        Func<GestureNavigationResult, bool>? availability)
    {
        _swipeNavigationAvailability = availability;
    }

    internal void WirePointerSourceTracker(IPointerSourceTracker? pointerSourceTracker)
    {
        if (ReferenceEquals(_pointerSourceTracker, pointerSourceTracker))
            return;

        // Rejected pointer ids count as an interaction too, so a half-claimed four-finger chord is
        // also cancelled before the contact source changes.
        if (HasActiveGesture || CurrentToolOwnsExternalInputLease || _rejectedPointerIds.Count > 0)
            CancelInteraction(restoreOriginal: false, commitOpen: false, releasePointers: true);

        // The old contact source is detached before the field changes and the new one is attached
        // after it, so only one source is ever attached.
        DetachPhysicalPointerContactSource();
        _physicalBoardGestureInputObserved = false;
        _pointerSourceTracker = pointerSourceTracker;
        AttachPhysicalPointerContactSource();
    }

    internal void SetStudioInputRouting(bool enabled)
    {
        // The presentation flag is set on every call, even when the routing state itself is
        // unchanged and the method returns early.
        IsFullscreenPresentation = enabled;
        if (_isStudioInputRoutingEnabled == enabled)
            return;
        if (HasActiveGesture || CurrentToolOwnsExternalInputLease || _rejectedPointerIds.Count > 0)
            CancelInteraction(restoreOriginal: false, commitOpen: false, releasePointers: true);
        _isStudioInputRoutingEnabled = enabled;
    }

    internal void SetBoardInputRouting(bool enabled)
    {
        if (_isBoardInputRoutingEnabled == enabled)
            return;
        // Only disabling board routing while physical contacts are tracked cancels the
        // interaction. Enabling it never does.
        if (!enabled && _physicalPointerSources.Count > 0)
            CancelInteraction(restoreOriginal: false, commitOpen: false, releasePointers: true);
        _isBoardInputRoutingEnabled = enabled;
    }

    public void WireAnimationInspector(AnimationInspectorViewModel vm)
    {
        _animationInspector = vm;
        SubscribeAnimationInspector();
    }

    /// <summary>
    /// Maps a pointer position into the canvas coordinate space. Only external
    /// handwriting sources go through the calibration transform; they need a
    /// valid transform and a defined canvas size. Other sources keep their
    /// canvas-relative coordinates.
    /// </summary>
    internal bool TryMapPointerPosition(
        ScenePointerSource source,
        Point canvasPosition,
        Point screenPosition,
        out Point mappedPosition)
    {
        if (source.Role != SceneInputDeviceRole.ExternalHandwriting)
        {
            mappedPosition = canvasPosition;
            return true;
        }

        // The transform must expose a surface size, and both that size and the canvas size must be
        // finite and positive, because the scaling below divides by the surface size.
        if (_calibrationTransform is not ICalibrationSurfaceTransform calibration
            || !calibration.IsValid
            || !double.IsFinite(calibration.SurfaceLogicalWidth)
            || !double.IsFinite(calibration.SurfaceLogicalHeight)
            || calibration.SurfaceLogicalWidth <= 0
            || calibration.SurfaceLogicalHeight <= 0
            || !double.IsFinite(Bounds.Width)
            || !double.IsFinite(Bounds.Height)
            || Bounds.Width <= 0
            || Bounds.Height <= 0)
        {
            mappedPosition = default;
            return false;
        }

        // The screen position is used here, not the canvas position, because the calibration maps
        // raw screen points onto the surface.
        var normalized = calibration.Transform(new Point2D(screenPosition.X, screenPosition.Y));
        if (!double.IsFinite(normalized.X) || !double.IsFinite(normalized.Y))
        {
            mappedPosition = default;
            return false;
        }

        // Scales surface units into canvas pixels. Example: normalized X 960 on a surface 1920
        // wide, with a canvas 1200 wide, gives 960 / 1920 * 1200 = 600.
        var mappedX = normalized.X / calibration.SurfaceLogicalWidth * Bounds.Width;
        var mappedY = normalized.Y / calibration.SurfaceLogicalHeight * Bounds.Height;
        if (!double.IsFinite(mappedX) || !double.IsFinite(mappedY))
        {
            mappedPosition = default;
            return false;
        }

        // Keeps points within 25 pixels beyond each edge. Example: on a canvas 1200 wide, X = -40
        // becomes -25 and X = 1300 becomes 1225. Strokes can still reach the border without
        // far-off outliers.
        mappedPosition = new Point(
            Math.Clamp(mappedX, -25d, Bounds.Width + 25d),
            Math.Clamp(mappedY, -25d, Bounds.Height + 25d));

        mappedPosition = MapProjectionInput(mappedPosition, source.Contact, surface: null,
            board: source.Role == SceneInputDeviceRole.HollyBoard);
        return true;
    }

    private void ShowTouchIndicator(ScenePointerSource source, int pointerId, Point position)
    {
        // Touch is the only optional contact-point source.
        if (source.Kind != ScenePointerKind.Touch)
            return;
        // A contact that already owns the tool-area indicator does not also get a touch dot.
        if (_toolAreaPointerId == pointerId)
            return;
        _touchContactOverlay.Show(pointerId, position);
        PublishTouchIndicatorPosition(pointerId, position);
        InvalidateVisual();
    }

    private void UpdateTouchIndicator(int pointerId, Point position)
    {
        // Projection and repaint happen only when the overlay accepted the update, which keeps
        // untracked pointers out of the projection state.
        if (_toolAreaPointerId == pointerId
            || !_touchContactOverlay.Update(pointerId, position))
        {
            return;
        }
        PublishTouchIndicatorPosition(pointerId, position);
        InvalidateVisual();
    }

    private void PublishTouchIndicatorPosition(int pointerId, Point position)
    {
        // A zero-sized canvas would make the division below infinite or NaN, so nothing is
        // published until the canvas has a size.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        // Positions are published as fractions of the canvas. Example: X 300 on a canvas 1200 wide
        // becomes 0.25.
        ProjectionOverlayState.Instance.SetTouchContact(
            pointerId,
            true,
            (float)(position.X / Bounds.Width),
            (float)(position.Y / Bounds.Height));
    }

    private void HideTouchIndicator(int pointerId)
    {
        _touchContactOverlay.Hide(pointerId);
        // Hiding publishes the contact as inactive with zeroed coordinates rather than removing
        // it.
        ProjectionOverlayState.Instance.SetTouchContact(pointerId, false, 0, 0);
        InvalidateVisual();
    }

    private void HideAllTouchIndicators()
    {
        _touchContactOverlay.HideAll();
        ProjectionOverlayState.Instance.ClearTouchContacts();
        InvalidateVisual();
    }

    private void UpdateToolAreaIndicator(int pointerId, Point position, bool claimPointer = false)
    {
        // A pointer listed in _physicalEraserPointerIds counts as an eraser whatever the selected
        // tool is. With the Pen tool, any other pointer shows the deletion indicator.
        var isEraserTool = CurrentTool == InkTool.Eraser || _physicalEraserPointerIds.Contains(pointerId);
        var isPrimaryDeletionPath = CurrentTool == InkTool.Pen && !isEraserTool;
        if (CurrentTool != InkTool.Pencil
            && !isEraserTool
            && !isPrimaryDeletionPath)
        {
            // For any other tool, an active indicator is hidden and nothing is shown.
            if (_toolAreaOverlay.IsActive)
                _toolAreaOverlay.Hide(pointerId);
            return;
        }
        // Only one pointer owns the indicator at a time. Another pointer is ignored unless
        // claimPointer is set, in which case the previous owner's indicator is hidden and
        // ownership moves.
        if (_toolAreaPointerId.HasValue && _toolAreaPointerId != pointerId)
        {
            if (!claimPointer)
                return;
            _toolAreaOverlay.Hide(_toolAreaPointerId.Value);
        }

        _toolAreaPointerId = pointerId;
        // Brush and deletion indicators use the drawing color with its alpha. The eraser uses
        // white on the dark theme and black otherwise, so it stays visible regardless of ink
        // color.
        var indicatorColor = !isEraserTool
            ? Color.FromArgb(DrawingSettings.AlphaByte,
                DrawingSettings.ColorR, DrawingSettings.ColorG, DrawingSettings.ColorB)
            : ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
                ? Colors.White
                : Colors.Black;
        _toolAreaOverlay.ShowOrUpdate(
            pointerId,
            position,
            GetToolAreaRadius(isEraserTool, isPrimaryDeletionPath),
            indicatorColor,
            isEraserTool
                ? ToolAreaIndicatorKind.Eraser
                : isPrimaryDeletionPath
                    ? ToolAreaIndicatorKind.Deletion
                    : ToolAreaIndicatorKind.Brush);
        PublishToolAreaIndicator(pointerId, position, isEraserTool, isPrimaryDeletionPath);
    }

    private double GetToolAreaRadius(bool isEraser, bool isDeletion)
    {
        // The deletion radius is a fixed 12 pixels. Otherwise the radius is half the brush or
        // eraser thickness, but at least 0.25. Example: thickness 0.3 gives 0.25, and eraser
        // thickness 40 gives 20.
        return isDeletion
            ? 12
            : Math.Max(0.25, (isEraser
                ? DrawingSettings.EraserThickness
                : DrawingSettings.Thickness) / 2.0);
    }

    private void PublishToolAreaIndicator(
        int pointerId,
        Point position,
        bool isEraser,
        bool isDeletion)
    {
        // Only owned pointers that come from a touch source are mirrored to the projection state.
        // Mouse and pen indicators stay local to the canvas.
        if (!_ownedPointers.TryGetValue(pointerId, out var pointer)
            || !TryGetPointerSource(pointer, out var source)
            || source.Kind != ScenePointerKind.Touch)
        {
            return;
        }
        // Brush indicators are not projected, and any tool area already published for this pointer
        // is cleared instead.
        if ((!isEraser && !isDeletion) || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            ProjectionOverlayState.Instance.ClearToolArea(pointerId);
            return;
        }
        var radiusPixels = GetToolAreaRadius(isEraser, isDeletion);
        // The radius is normalized on each axis separately, so it stays circular once scaled back.
        // Example: 12 pixels on a 1200 by 800 canvas gives 0.01 and 0.015.
        ProjectionOverlayState.Instance.SetToolArea(new ProjectionToolAreaIndicator(
            pointerId,
            (float)(position.X / Bounds.Width),
            (float)(position.Y / Bounds.Height),
            (float)(radiusPixels / Bounds.Width),
            (float)(radiusPixels / Bounds.Height),
            isDeletion));
    }

    private void HideToolAreaIndicator(IPointer pointer)
    {
        // A mouse keeps its indicator after release, so it still marks the tool area while
        // hovering. Ownership is cleared for every pointer type.
        if (pointer.Type != PointerType.Mouse)
            _toolAreaOverlay.Hide(pointer.Id);
        if (_toolAreaPointerId == pointer.Id)
            _toolAreaPointerId = null;
    }

    private void TrackFourFingerDown(ScenePointerSource source, Point gesturePosition, Point menuPosition)
    {
        // Extra fingers are ignored while the radial menu is already open, so the chord cannot
        // open it a second time.
        if (source.Kind != ScenePointerKind.Touch || _radialDrawingMenuOverlay.IsActive)
            return;
        _fourFingerHoldGesture.PointerDown(
            source.Contact, gesturePosition, menuPosition, Stopwatch.GetTimestamp());
        if (_fourFingerHoldGesture.IsArmed)
        {
            // Stopping and then starting the timer restarts its interval, so the hold is timed
            // from the latest finger that armed the chord.
            _fourFingerHoldTimer.Stop();
            _fourFingerHoldTimer.Start();
            // Claiming as soon as the gesture arms cancels drawing by the other fingers before the
            // menu is actually recognized.
            ClaimFourFingerMenuCandidate();
        }
        else
        {
            _fourFingerHoldTimer.Stop();
        }
        RecordGestureDiagnostic("four-finger", "down", source, menuPosition,
            _fourFingerHoldTimer.IsEnabled ? "timer-running" : "timer-stopped");
    }

    private void TrackFourFingerMove(ScenePointerSource source, Point gesturePosition, Point menuPosition)
    {
        if (source.Kind != ScenePointerKind.Touch)
            return;
        var wasArmed = _fourFingerHoldGesture.IsArmed;
        _fourFingerHoldGesture.PointerMove(
            source.Contact, gesturePosition, menuPosition, GetRadialMenuHoldDeadZone());
        var now = Stopwatch.GetTimestamp();
        // The timer keeps running only while all four fingers are down and the recognition window
        // is still open. Otherwise it stops, and the hold must be armed again.
        if (_fourFingerHoldGesture.HasCompleteChord
            && _fourFingerHoldGesture.IsInsideRecognitionWindow(now))
        {
            // A chord that completes during a move rather than a down is claimed here, once.
            if (!wasArmed && !_fourFingerMenuCandidateClaimed)
                ClaimFourFingerMenuCandidate();
            if (!_fourFingerHoldTimer.IsEnabled)
                _fourFingerHoldTimer.Start();
        }
        else
        {
            _fourFingerHoldTimer.Stop();
        }
        RecordGestureDiagnostic("four-finger", "move", source, menuPosition,
            _fourFingerHoldTimer.IsEnabled ? "timer-running" : "timer-stopped");
    }

    private void CompleteFourFingerContact(ScenePointerSource source)
    {
        if (source.Kind != ScenePointerKind.Touch)
            return;
        _fourFingerHoldGesture.PointerUp(source.Contact);
        // Lifting a finger stops the timer only when the gesture is no longer armed.
        if (!_fourFingerHoldGesture.IsArmed)
            _fourFingerHoldTimer.Stop();
        // After the last finger lifts, the claim flag and activation set are reset, so the next
        // chord starts fresh.
        if (_fourFingerHoldGesture.ContactCount == 0)
        {
            _fourFingerMenuCandidateClaimed = false;
            _radialMenuActivationPointers.Clear();
        }
        RecordGestureDiagnostic("four-finger", "up", source,
            default, _fourFingerHoldTimer.IsEnabled ? "timer-running" : "timer-stopped");
    }

    private void ClaimFourFingerMenuCandidate()
    {
        // The claim is idempotent. Its side effects run once per chord, whichever of down, move or
        // tick gets there first.
        if (_fourFingerMenuCandidateClaimed) return;
        _fourFingerMenuCandidateClaimed = true;
        _fourFingerHoldGesture.CopyPointerIdsTo(_radialMenuActivationPointers);

        // Single-pointer tool work is cancelled but its pointers are kept, and the arbiter and
        // multi-touch tracker are reset, so no pan, pinch or stroke continues under the chord.
        CancelSinglePointerToolGesturePreservingPointers();
        CompleteGestureSideEffects(cancel: false);
        _gestureArbiter.Cancel();
        _multiTouch.ResetAll();
        foreach (var activationPointer in _radialMenuActivationPointers)
        {
            // Rejected ids stop later events from these fingers from reaching tools. Capture keeps
            // their moves and releases coming to this canvas.
            _rejectedPointerIds.Add(activationPointer);
            if (_ownedPointers.TryGetValue(activationPointer, out var candidatePointer))
                candidatePointer.Capture(this);
        }
        PublishInteractionState(force: true);
    }

    private void OnFourFingerHoldTimerTick(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        if (!_fourFingerHoldGesture.TryRecognize(now, out var menuPosition))
        {
            RecordGestureDiagnostic("four-finger-timer", "tick", null, null, "not-recognized");
            // An unrecognized tick keeps the timer alive while the window is open and stops it
            // only after the window has passed.
            if (!_fourFingerHoldGesture.IsInsideRecognitionWindow(now))
                _fourFingerHoldTimer.Stop();
            return;
        }

        _fourFingerHoldTimer.Stop();
        // Pointer ids are copied again on success, because fingers may have changed since the
        // claim.
        _fourFingerHoldGesture.CopyPointerIdsTo(_radialMenuActivationPointers);
        if (!_fourFingerMenuCandidateClaimed)
            ClaimFourFingerMenuCandidate();
        foreach (var pointerId in _radialMenuActivationPointers)
            _rejectedPointerIds.Add(pointerId);
        ShowDrawingMenu(menuPosition, _radialMenuActivationPointers);
        RecordGestureDiagnostic("four-finger-timer", "tick", null, menuPosition, "recognized");
    }

    internal void ShowDrawingMenu()
    {
        // Opened without a gesture, the menu is centered in the canvas and has no activation
        // pointers.
        ShowDrawingMenu(new Point(Bounds.Width / 2, Bounds.Height / 2), []);
    }

    private void ShowDrawingMenu(Point center, HashSet<int> activationPointers)
    {
        // The overlay receives the canvas size and returns the center it actually used, and that
        // center is what gets projected.
        var visibleCenter = _radialDrawingMenuOverlay.Show(center, Bounds.Size, activationPointers);
        ObserveRadialMenuCommands();
        if (Bounds.Width > 0 && Bounds.Height > 0)
        {
            // The menu is projected as a normalized center together with the current tool, as its
            // enum value, and the drawing color.
            ProjectionOverlayState.Instance.SetRadialDrawingMenu(
                true,
                (float)(visibleCenter.X / Bounds.Width),
                (float)(visibleCenter.Y / Bounds.Height),
                (int)CurrentTool,
                DrawingSettings.ColorHex,
                0);
        }
        PublishInteractionState(force: true);
        RefreshRadialMenu();
    }

    private void RecordGestureDiagnostic(
        string origin,
        string phase,
        ScenePointerSource? source,
        Point? position = null,
        string? reason = null)
    {
        // Recording is a no-op unless a diagnostic capture is running, so the cost is paid only
        // while capturing.
        if (!TouchInputDiagnosticCapture.IsCapturing)
            return;

        var now = Stopwatch.GetTimestamp();
        var gesture = _fourFingerHoldGesture.GetDiagnosticSnapshot(now);
        // Gesture events have no routed pointer, so the same position fills both the canvas and
        // mapped fields. Screen position, timestamp and pressure stay null, and the pointer id is
        // -1 when there is no source.
        TouchInputDiagnosticCapture.Record(new TouchInputDiagnosticEvent(
            origin,
            GetDiagnosticCanvasInstance(),
            Bounds.Width,
            Bounds.Height,
            _isStudioInputRoutingEnabled,
            _isBoardInputRoutingEnabled,
            _calibrationTransform?.IsValid == true,
            phase,
            null,
            source?.Contact.PointerId ?? -1,
            source?.Kind.ToString() ?? "Unknown",
            source?.Contact.DeviceSessionId,
            source?.PersistentDeviceId,
            source?.Role.ToString(),
            source?.AssignmentStatus.ToString(),
            position?.X,
            position?.Y,
            null,
            null,
            position?.X,
            position?.Y,
            null,
            gesture.ContactCount,
            gesture.IsArmed,
            gesture.HasCompleteChord,
            gesture.IsInvalidated,
            gesture.MovementWithinTolerance,
            gesture.InvalidationReason,
            gesture.MillisecondsSinceFirstContact,
            gesture.MillisecondsSinceCompleteChord,
            _fourFingerMenuCandidateClaimed,
            _multiTouch.Count,
            _ownedPointers.Count,
            _rejectedPointerIds.Count,
            reason));
    }

    private void RecordRoutedPointerDiagnostic(
        string phase,
        PointerEventArgs e,
        ScenePointerSource? source = null,
        Point? mappedPosition = null,
        string? reason = null)
    {
        if (!TouchInputDiagnosticCapture.IsCapturing)
            return;

        // Mouse moves are skipped so hover traffic does not flood the capture. Mouse presses and
        // releases are still recorded.
        if (phase == "move" && e.Pointer.Type == PointerType.Mouse)
            return;

        var pointerPoint = e.GetCurrentPoint(this);
        var position = e.GetPosition(this);
        var screenPosition = GetPointerScreenPosition(e);
        var now = Stopwatch.GetTimestamp();
        var gesture = _fourFingerHoldGesture.GetDiagnosticSnapshot(now);
        // When the source is unknown, the kind falls back to the routed pointer's type.
        TouchInputDiagnosticCapture.Record(new TouchInputDiagnosticEvent(
            "routed",
            GetDiagnosticCanvasInstance(),
            Bounds.Width,
            Bounds.Height,
            _isStudioInputRoutingEnabled,
            _isBoardInputRoutingEnabled,
            _calibrationTransform?.IsValid == true,
            phase,
            e.Timestamp,
            e.Pointer.Id,
            source?.Kind.ToString() ?? e.Pointer.Type.ToString(),
            source?.Contact.DeviceSessionId,
            source?.PersistentDeviceId,
            source?.Role.ToString(),
            source?.AssignmentStatus.ToString(),
            position.X,
            position.Y,
            screenPosition.X,
            screenPosition.Y,
            mappedPosition?.X,
            mappedPosition?.Y,
            pointerPoint.Properties.Pressure,
            gesture.ContactCount,
            gesture.IsArmed,
            gesture.HasCompleteChord,
            gesture.IsInvalidated,
            gesture.MovementWithinTolerance,
            gesture.InvalidationReason,
            gesture.MillisecondsSinceFirstContact,
            gesture.MillisecondsSinceCompleteChord,
            _fourFingerMenuCandidateClaimed,
            _multiTouch.Count,
            _ownedPointers.Count,
            _rejectedPointerIds.Count,
            reason));
    }
}
