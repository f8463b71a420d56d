/*
 * Routes pointer input into the scene canvas and drives the radial drawing menu. Physical contacts
 * arrive through the tracker's PhysicalPointerContact event once
 * AttachPhysicalPointerContactSource has subscribed. Projection navigation gets them first. Board
 * touch contacts then feed the four-finger hold gesture. Qualifying contacts are turned into
 * synthetic Avalonia pressed, moved and released events for the canvas's own pointer handlers.
 * Several collections keyed by pointer id (_ownedPointers, _physicalPointerSources,
 * _physicalPointerScreenPositions, _physicalEraserPointerIds, _rejectedPointerIds), plus
 * _projectionInputMappings keyed by contact, are shared state that the complete and cancel paths
 * prune together. The radial menu reads undo and redo availability from the command dispatcher's
 * snapshot and mirrors its state into ProjectionOverlayState.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Stopwatch = System.Diagnostics.Stopwatch;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas
{
    /// <summary>
    /// Does nothing unless capture is active. Each record combines the contact's raw data, a
    /// gesture snapshot taken at the current Stopwatch timestamp, and the current sizes of the
    /// canvas's tracking collections. Mapped and pressure fields are left null, and eraser contacts
    /// are tagged through Note.
    /// </summary>
    private void RecordPhysicalPointerDiagnostic(PhysicalPointerContactEventArgs e)
    {
        if (!TouchInputDiagnosticCapture.IsCapturing)
            return;
        // Reuses the real mapping path, so for a direct-surface contact this can cache the
        // contact's projection mapping as a side effect.
        var position = GetPhysicalCanvasPosition(e);
        var timestamp = Stopwatch.GetTimestamp();
        var snapshot = _fourFingerHoldGesture.GetDiagnosticSnapshot(timestamp);
        TouchInputDiagnosticCapture.Record(new(
            Origin: "physical",
            CanvasInstance: GetDiagnosticCanvasInstance(),
            CanvasWidth: Bounds.Width,
            CanvasHeight: Bounds.Height,
            StudioInputRoutingEnabled: _isStudioInputRoutingEnabled,
            BoardInputRoutingEnabled: _isBoardInputRoutingEnabled,
            CalibrationTransformValid: _calibrationTransform?.IsValid == true,
            Phase: e.Phase.ToString(),
            SourceTimestamp: e.Timestamp,
            PointerId: e.Pointer.Id,
            PointerType: e.Source.Kind.ToString(),
            DeviceSessionId: e.Source.Contact.DeviceSessionId,
            PersistentDeviceId: e.Source.PersistentDeviceId,
            Role: e.Source.Role.ToString(),
            AssignmentStatus: e.Source.AssignmentStatus.ToString(),
            LocalX: position.X,
            LocalY: position.Y,
            ScreenX: e.ScreenPosition.X,
            ScreenY: e.ScreenPosition.Y,
            MappedX: null,
            MappedY: null,
            Pressure: null,
            GestureContactCount: snapshot.ContactCount,
            GestureArmed: snapshot.IsArmed,
            GestureCompleteChord: snapshot.HasCompleteChord,
            GestureInvalidated: snapshot.IsInvalidated,
            GestureMovementWithinTolerance: snapshot.MovementWithinTolerance,
            GestureInvalidationReason: snapshot.InvalidationReason,
            MillisecondsSinceFirstContact: snapshot.MillisecondsSinceFirstContact,
            MillisecondsSinceCompleteChord: snapshot.MillisecondsSinceCompleteChord,
            GestureCandidateClaimed: _fourFingerMenuCandidateClaimed,
            MultiTouchCount: _multiTouch.Count,
            OwnedPointerCount: _ownedPointers.Count,
            RejectedPointerCount: _rejectedPointerIds.Count,
            Note: e.IsEraser ? "physical-eraser" : null));
    }

    /// <summary>
    /// Top-level type name, or "Detached" when there is none, joined to the hash code as eight hex
    /// digits; a hash of 255 gives "…:000000FF".
    /// </summary>
    private string GetDiagnosticCanvasInstance()
    {
        var root = _topLevel?.GetType().Name ?? "Detached";
        return $"{root}:{GetHashCode():X8}";
    }

    /// <summary>
    /// The colour is stored before the tool switch, and the canvas tool becomes the pen whatever
    /// tool was active.
    /// </summary>
    private void SelectRadialMenuColor(string colorHex)
    {
        DrawingSettings.ColorHex = colorHex;
        SetTool(InkTool.Pen);
    }

    /// <summary>
    /// The pen is made the active tool inside DrawingSettings before the preset is applied. SetTool
    /// then brings the canvas's own tool in line.
    /// </summary>
    private void ApplyRadialMenuPreset(string presetId)
    {
        DrawingSettings.SetActiveTool(InkTool.Pen);
        DrawingSettings.ApplyPreset(presetId);
        SetTool(InkTool.Pen);
    }

    /// <summary>
    /// The result is kept between 1 and 50, so 49 + 3 gives 50 and 2 − 5 gives 1.
    /// </summary>
    private void ChangeRadialMenuThickness(double delta)
    {
        DrawingSettings.Thickness = Math.Clamp(DrawingSettings.Thickness + delta, 1, 50);
        InvalidateVisual();
    }

    /// <summary>
    /// Post-recording ids bypass the dispatcher and are raised as an event. Other ids go to the
    /// dispatcher when the service resolves, and are silently dropped when it does not. Because the
    /// method is async void, exceptions from ExecuteAsync are caught and logged rather than left to
    /// escape.
    /// </summary>
    private async void ExecuteRadialMenuAction(string actionId)
    {
        if (PostRecordingMenuActionIds.TryParse(actionId, out var action))
        {
            PostRecordingActionRequested?.Invoke(action);
            return;
        }
        var dispatcher = App.Services?.GetService(typeof(IStudioCommandDispatcher))
            as IStudioCommandDispatcher;
        if (dispatcher is null)
            return;
        try
        {
            // Only the record toggle carries an argument, "touch-menu"; every other action is sent
            // with a null argument and an empty label.
            await dispatcher.ExecuteAsync(new StreamDeckKeyBinding
            {
                ActionId = actionId,
                Argument = actionId == "callavia.output.record.toggle"
                    ? "touch-menu"
                    : null,
                Label = string.Empty
            });
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("RadialMenu", exception);
        }
    }

    /// <summary>
    /// Ends the dispatcher subscription started by ObserveRadialMenuCommands and tells the
    /// projection overlay the menu is closed, passing a zero position with the current tool and
    /// colour.
    /// </summary>
    private void OnRadialDrawingMenuClosed()
    {
        if (_radialMenuDispatcher is not null)
            _radialMenuDispatcher.SnapshotChanged -= OnRadialMenuCommandsChanged;
        _radialMenuDispatcher = null;
        ProjectionOverlayState.Instance.SetRadialDrawingMenu(false,
            0f, 0f, (int)CurrentTool, DrawingSettings.ColorHex);
        InvalidateVisual();
    }

    private void OnRadialDrawingMenuPageChanged(int page)
    {
        ProjectionOverlayState.Instance.SetRadialDrawingMenuPage(page);
    }

    /// <summary>
    /// Unsubscribing from the previous dispatcher first means repeated calls never stack handlers.
    /// </summary>
    private void ObserveRadialMenuCommands()
    {
        if (_radialMenuDispatcher is not null)
            _radialMenuDispatcher.SnapshotChanged -= OnRadialMenuCommandsChanged;
        _radialMenuDispatcher = App.Services?.GetService(
            typeof(IStudioCommandDispatcher)) as IStudioCommandDispatcher;
        if (_radialMenuDispatcher is not null)
            _radialMenuDispatcher.SnapshotChanged += OnRadialMenuCommandsChanged;
        // Pushes the current snapshot immediately, or Detached when no dispatcher resolves. Sender
        // is the stored field, so the sender check in OnRadialMenuCommandsChanged passes,
        // including when both are null.
        OnRadialMenuCommandsChanged(_radialMenuDispatcher,
            _radialMenuDispatcher?.CurrentSnapshot
            ?? StudioControlSnapshot.Detached);
    }

    /// <summary>
    /// Updates are ignored while the menu is inactive, or when they come from anything other than
    /// the dispatcher currently held, such as a handler left on a replaced dispatcher.
    /// </summary>
    private void OnRadialMenuCommandsChanged(object? sender, StudioControlSnapshot snapshot)
    {
        if (!_radialDrawingMenuOverlay.IsActive || sender != _radialMenuDispatcher)
            return;
        _radialDrawingMenuOverlay.SetCanUndo(snapshot.CanUndo);
        _radialDrawingMenuOverlay.SetCanRedo(snapshot.CanRedo);
        _radialDrawingMenuOverlay.NotifyDrawingThickness(
            DrawingSettings.Thickness);
        // Projection state gets CanUndo directly; the full menu projection snapshot follows in
        // RefreshRadialMenu.
        ProjectionOverlayState.Instance.SetRadialDrawingMenuCanUndo(
            snapshot.CanUndo);
        RefreshRadialMenu();
    }

    private void RefreshRadialMenu()
    {
        ProjectionOverlayState.Instance.SetRadialMenu(
            _radialDrawingMenuOverlay.CreateProjectionSnapshot());
        InvalidateVisual();
    }

    /// <summary>
    /// Copies the dispatcher snapshot, or Detached, with a record `with` expression and overrides
    /// the drawing fields from DrawingSettings. Curve flags fall back from the tool-specific
    /// routing to the shared LineRouting. For example, LineToolRouting null and LineRouting Curved
    /// gives IsLineCurved true.
    /// </summary>
    private StudioControlSnapshot CaptureRadialControlSnapshot()
    {
        return (_radialMenuDispatcher?.CurrentSnapshot
            ?? StudioControlSnapshot.Detached) with
        {
            DrawingPresetId = DrawingSettings.SelectedPresetId,
            DrawingColorHex = DrawingSettings.DrawingColorHex,
            ToolColorHex = DrawingSettings.ColorHex,
            ShapeHasFill = DrawingSettings.ShapeHasFill,
            ShapeOutlineColorHex = DrawingSettings.ShapeOutlineColorHex,
            ShapeFillColorHex = StudioCommandDispatcher
                .GetShapeFillColor(DrawingSettings),
            LineColorHex = DrawingSettings.LineColorHex,
            IsLineCurved = (DrawingSettings.LineToolRouting
                ?? DrawingSettings.LineRouting) == GeometricLineRouting.Curved,
            IsArrowCurved = (DrawingSettings.ArrowRouting
                ?? DrawingSettings.LineRouting) == GeometricLineRouting.Curved
        };
    }

    /// <summary>
    /// Clears every piece of chord state at once: timer, recognizer, claim flag and the visible
    /// menu.
    /// </summary>
    private void ResetFourFingerMenuGesture()
    {
        _fourFingerHoldTimer.Stop();
        _fourFingerHoldGesture.Reset();
        _fourFingerMenuCandidateClaimed = false;
        _radialDrawingMenuOverlay.Hide();
    }

    /// <summary>
    /// A different IPointer object already registered under this id means a stale interaction, so
    /// everything is cancelled externally. The new id is passed as the tracker binding to preserve.
    /// The source is then resolved in order: physical source for the id, then tracker binding, then
    /// a fallback built from the pointer type.
    /// </summary>
    private ScenePointerSource BindPointerSource(IPointer pointer)
    {
        if (_ownedPointers.TryGetValue(pointer.Id, out var existing)
            && !ReferenceEquals(existing, pointer))
        {
            CancelInteraction(preserveTouchIndicators: false,
                preserveContactGeneration: false, cancelledExternally: true,
                trackerBindingToPreserve: pointer.Id, cancelVisuals: true);
        }
        var source = _physicalPointerSources.TryGetValue(pointer.Id, out var physical)
            ? physical
            : _pointerSourceTracker?.BindPressed(pointer)
            ?? CreateFallbackPointerSource(pointer);
        TrackOwnedPointer(pointer);
        return source;
    }

    /// <summary>
    /// Keyed by id, so a later pointer object with the same id replaces the entry.
    /// </summary>
    private void TrackOwnedPointer(IPointer pointer)
    {
        _ownedPointers[pointer.Id] = pointer;
    }

    /// <summary>
    /// Capturing to the canvas keeps the rejected pointer's events coming here until release. The
    /// rejected set is what lets CompleteGesturePointersPreservingRejected skip it and
    /// CompleteCancelledPhysicalPointer finish it separately.
    /// </summary>
    private void RejectOwnedPointerUntilRelease(IPointer pointer)
    {
        _rejectedPointerIds.Add(pointer.Id);
        pointer.Capture(this);
    }

    /// <summary>
    /// Ownership needs the same object, not just the same id, so a reused id carried by a new
    /// pointer object is not treated as owned.
    /// </summary>
    private bool OwnsPointer(IPointer pointer) =>
        _ownedPointers.TryGetValue(pointer.Id, out var owner)
        && ReferenceEquals(owner, pointer);

    /// <summary>
    /// No-op for pointers this canvas does not own. The rejected set is not cleared here.
    /// </summary>
    private void CompleteOwnedPointer(IPointer pointer)
    {
        if (!OwnsPointer(pointer))
            return;
        if (ReferenceEquals(_animationPointer?.Pointer, pointer))
            ClearAnimationPointer();
        // Only sources that pass the routed-gesture rule finish a four-finger contact here; board
        // contacts already handled on the physical path are excluded.
        if (TryGetPointerSource(pointer, out var routedSource)
            && ShouldTrackRoutedFourFingerGesture(routedSource))
        {
            CompleteFourFingerContact(routedSource);
        }
        _radialDrawingMenuOverlay.NotifyPointerReleased(pointer.Id);
        HideTouchIndicator(pointer.Id);
        HideToolAreaIndicator(pointer);
        _physicalEraserPointerIds.Remove(pointer.Id);
        // When this is true, TryGetPointerSource above found the physical entry, so routedSource
        // holds that contact's key.
        var wasPhysical = _physicalPointerSources.Remove(pointer.Id);
        if (wasPhysical)
            _projectionInputMappings.Remove(routedSource.Contact);
        _physicalPointerScreenPositions.Remove(pointer.Id);
        _ownedPointers.Remove(pointer.Id);
        // Physical sources were never bound through the tracker's BindPressed, so only routed
        // pointers are completed there.
        if (!wasPhysical)
            _pointerSourceTracker?.Complete(pointer);
    }

    /// <summary>
    /// Ownership is copied to an array and cleared before the loop. Every pointer then has its
    /// mapping, physical entry and screen position dropped and its capture released.
    /// </summary>
    private void CancelOwnedPointers(int? trackerBindingToPreserve = null)
    {
        if (_ownedPointers.Count == 0)
            return;
        var pointers = _ownedPointers.Values.ToArray();
        HideAllTouchIndicators();
        _physicalEraserPointerIds.Clear();
        _ownedPointers.Clear();
        foreach (IPointer ownedPointer in pointers)
        {
            if (_physicalPointerSources.TryGetValue(ownedPointer.Id,
                out var source))
            {
                _projectionInputMappings.Remove(source.Contact);
            }
            var wasPhysical = _physicalPointerSources.Remove(ownedPointer.Id);
            _physicalPointerScreenPositions.Remove(ownedPointer.Id);
            // Tracker completion is skipped for physical pointers and for the id whose binding the
            // caller wants kept.
            if (!wasPhysical && ownedPointer.Id != trackerBindingToPreserve)
                _pointerSourceTracker?.Complete(ownedPointer);
            ownedPointer.Capture(null);
        }
    }

    /// <summary>
    /// Rejected pointers keep their ownership and capture until their own release or cancel. All
    /// others are finished and uncaptured.
    /// </summary>
    private void CompleteGesturePointersPreservingRejected()
    {
        if (_ownedPointers.Count == 0)
            return;
        // Materialised first because CompleteOwnedPointer removes entries from _ownedPointers
        // during the loop.
        var pointers = _ownedPointers.Values
            .Where(pointer => !_rejectedPointerIds.Contains(pointer.Id))
            .ToArray();
        foreach (var pointer in pointers)
        {
            CompleteOwnedPointer(pointer);
            pointer.Capture(null);
        }
    }

    /// <summary>
    /// Capture is taken only for owned pointers whose contact is part of the current multitouch
    /// set.
    /// </summary>
    private void CaptureGestureOwnedPointers()
    {
        foreach (var pointer in _ownedPointers.Values)
        {
            if (TryGetPointerSource(pointer, out var source)
                && _multiTouch.Contains(source.Contact))
            {
                pointer.Capture(this);
            }
        }
    }

    /// <summary>
    /// Lookup order is physical source, then tracker binding, then a fallback for mouse pointers
    /// only. An unbound touch or pen pointer returns false with a default source.
    /// </summary>
    private bool TryGetPointerSource(IPointer pointer, out ScenePointerSource source)
    {
        if (_physicalPointerSources.TryGetValue(pointer.Id, out source))
            return true;

        if (_pointerSourceTracker?.TryGet(pointer, out source) == true)
            return true;

        if (pointer.Type == PointerType.Mouse)
        {
            source = CreateFallbackPointerSource(pointer);
            return true;
        }
        source = default;
        return false;
    }

    /// <summary>
    /// The projection manager is re-resolved on every call. The event subscription is made once,
    /// and only when both the tracker and a top level exist.
    /// </summary>
    private void AttachPhysicalPointerContactSource()
    {
        _projectionInteraction
            = App.Services?.GetService(typeof(ProjectionManager))
            as ProjectionManager;
        if (_isPhysicalPointerContactAttached
            || _pointerSourceTracker is null || _topLevel is null)
        {
            return;
        }

        _pointerSourceTracker.PhysicalPointerContact += OnPhysicalPointerContact;
        _isPhysicalPointerContactAttached = true;
    }

    /// <summary>
    /// Navigation inputs are cancelled and mappings cleared even when no subscription was made.
    /// </summary>
    private void DetachPhysicalPointerContactSource()
    {
        _projectionInteraction?.CancelNavigationInputs();
        _projectionInputMappings.Clear();
        _projectionInteraction = null;

        if (!_isPhysicalPointerContactAttached || _pointerSourceTracker is null)
            return;

        _pointerSourceTracker.PhysicalPointerContact -= OnPhysicalPointerContact;
        _isPhysicalPointerContactAttached = false;
    }

    private void OnPhysicalPointerContact(object? sender,
        PhysicalPointerContactEventArgs e)
    {
        // Privileged Projection navigation is authoritative and must
        // not be interpreted by drawing or object gesture recognition.
        if (e.Handled
            || (_projectionInteraction?.HandleProjectionNavigation(e)
                == true))
        {
            return;
        }
        // A new Down must not reuse a cached mirror mapping left under the same contact key.
        if (e.Phase == PhysicalPointerContactPhase.Down)
            _projectionInputMappings.Remove(e.Source.Contact);
        try
        {
            ProcessPhysicalPointerContact(e);
        }
        finally
        {
            // Runs even if processing throws, so a finished contact never leaves a cached mapping
            // behind.
            if (e.Phase is PhysicalPointerContactPhase.Up
                or PhysicalPointerContactPhase.Cancel)
            {
                _projectionInputMappings.Remove(e.Source.Contact);
            }
        }
    }

    /// <summary>
    /// Two stages run in turn. Board touch contacts feed the four-finger gesture, unless the
    /// animation inspector is picking a trigger target. Contacts allowed into the canvas are then
    /// replayed as pointer events. The gesture stage does not mark the event handled.
    /// </summary>
    private void ProcessPhysicalPointerContact(
        PhysicalPointerContactEventArgs e)
    {
        RecordPhysicalPointerDiagnostic(e);
        if (_animationInspector?.IsPickingTriggerTargetFor(_scene) != true
            && ShouldTrackPhysicalBoardMenuGesture(e))
        {
            // Set here and never reset in this code; it stops routed board contacts from arming
            // the chord again.
            _physicalBoardGestureInputObserved = true;
            var canvasPosition = GetPhysicalCanvasPosition(e);
            switch (e.Phase)
            {
                case PhysicalPointerContactPhase.Down:
                    TrackFourFingerDown(
                        e.Source, e.ScreenPosition, canvasPosition);
                    break;
                case PhysicalPointerContactPhase.Move:
                    TrackFourFingerMove(
                        e.Source, e.ScreenPosition, canvasPosition);
                    break;
                case PhysicalPointerContactPhase.Up:
                case PhysicalPointerContactPhase.Cancel:
                    CompleteFourFingerContact(e.Source);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e),
                        e.Phase, "Unknown physical pointer phase.");
            }
        }
        // Leaves the event unhandled unless it is a non-board contact with direct surface bounds,
        // or a board contact while board routing is enabled. A board contact with routing disabled
        // returns; a non-board contact without bounds also returns.
        if ((e.DirectSceneSurfaceBounds is null
                || e.Source.Role == SceneInputDeviceRole.HollyBoard)
            && !(_isBoardInputRoutingEnabled
                && e.Source.Role == SceneInputDeviceRole.HollyBoard))
        {
            return;
        }
        // The stored screen position is returned by GetPointerScreenPosition in place of one
        // computed from the synthetic event.
        e.Handled = true;
        _physicalPointerScreenPositions[e.Pointer.Id] = e.ScreenPosition;
        switch (e.Phase)
        {
            case PhysicalPointerContactPhase.Down:
                // Registered before OnPointerPressed so that BindPointerSource and
                // TryGetPointerSource find the physical source for this id.
                _physicalPointerSources[e.Pointer.Id] = e.Source;
                if (e.IsEraser)
                    _physicalEraserPointerIds.Add(e.Pointer.Id);
                OnPointerPressed(CreatePhysicalPointerPressedEvent(e));
                break;
            case PhysicalPointerContactPhase.Move:
                // Move and Up for ids never pressed through this path are not forwarded; an
                // unmatched Up still drops the stored screen position.
                if (_physicalPointerSources.ContainsKey(e.Pointer.Id))
                    OnPointerMoved(CreatePhysicalPointerMovedEvent(e));
                break;
            case PhysicalPointerContactPhase.Up:
                if (_physicalPointerSources.ContainsKey(e.Pointer.Id))
                    OnPointerReleased(CreatePhysicalPointerReleasedEvent(e));
                else
                    _physicalPointerScreenPositions.Remove(e.Pointer.Id);
                break;
            case PhysicalPointerContactPhase.Cancel:
                CompleteCancelledPhysicalPointer(e.Pointer);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(e),
                    e.Phase, "Unknown physical pointer phase.");
        }
    }

    /// <summary>
    /// Besides a visible canvas, a valid calibration, no active pinch rotation and a board touch
    /// source, the menu must be closed. Up and Cancel are the exception, so contacts still complete
    /// while it is open.
    /// </summary>
    private bool ShouldTrackPhysicalBoardMenuGesture(
        PhysicalPointerContactEventArgs e)
    {
        var capturing = IsEffectivelyVisible
            && (!_radialDrawingMenuOverlay.IsActive
                || e.Phase is PhysicalPointerContactPhase.Up
                    or PhysicalPointerContactPhase.Cancel)
            && _selectionPinchSession?.IsRotationActive != true
            && _calibrationTransform?.IsValid == true
            && e.Source.Kind == ScenePointerKind.Touch;
        return capturing
            && e.Source.Role == SceneInputDeviceRole.HollyBoard;
    }

    private bool ShouldTrackRoutedFourFingerGesture(ScenePointerSource source)
    {
        // Once the board has produced physical contacts, routed board
        // contacts must not arm or continue a chord a second time.
        if (source.Role == SceneInputDeviceRole.HollyBoard)
            return !_physicalBoardGestureInputObserved
                && _selectionPinchSession?.IsRotationActive != true;
        // Non-board roles are tracked whenever no pinch rotation is running.
        return _selectionPinchSession?.IsRotationActive != true;
    }

    /// <summary>
    /// Synthetic press with the left button, click count 1 and no modifiers, positioned in
    /// top-level coordinates. Throws from GetPhysicalPresentationPoint when the canvas is detached.
    /// </summary>
    private PointerPressedEventArgs CreatePhysicalPointerPressedEvent(
        PhysicalPointerContactEventArgs contact)
    {
        var canvasPosition = GetPhysicalCanvasPosition(contact);
        var presentation = GetPhysicalPresentationPoint(canvasPosition);
        var properties = new PointerPointProperties(
            RawInputModifiers.LeftMouseButton,
            PointerUpdateKind.LeftButtonPressed);
        return new PointerPressedEventArgs(
            this, contact.Pointer, presentation.Root, presentation.Point,
            contact.Timestamp, properties, KeyModifiers.None, clickCount: 1);
    }

    /// <summary>
    /// Moves report the left button as still held, so handlers see a drag rather than a hover.
    /// </summary>
    private PointerEventArgs CreatePhysicalPointerMovedEvent(
        PhysicalPointerContactEventArgs contact)
    {
        var canvasPosition = GetPhysicalCanvasPosition(contact);
        var presentation = GetPhysicalPresentationPoint(canvasPosition);
        var properties = new PointerPointProperties(
            RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other);
        return new PointerEventArgs(
            InputElement.PointerMovedEvent,
            this, contact.Pointer, presentation.Root, presentation.Point,
            contact.Timestamp, properties, KeyModifiers.None);
    }

    private PointerReleasedEventArgs CreatePhysicalPointerReleasedEvent(
        PhysicalPointerContactEventArgs contact)
    {
        var canvasPosition = GetPhysicalCanvasPosition(contact);
        var presentation = GetPhysicalPresentationPoint(canvasPosition);
        // The release carries no raw button and reports the left button as released.
        var properties = new PointerPointProperties(
            RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased);
        return new PointerReleasedEventArgs(
            this, contact.Pointer, presentation.Root, presentation.Point,
            contact.Timestamp, properties, KeyModifiers.None,
            MouseButton.Left);
    }

    /// <summary>
    /// A non-board contact with a positive-size direct surface is letterboxed into the canvas, then
    /// mirrored if projection options ask for it. Anything else goes through TryMapPointerPosition,
    /// and a failed mapping yields (0,0).
    /// </summary>
    private Point GetPhysicalCanvasPosition(
        PhysicalPointerContactEventArgs contact)
    {
        if (contact.DirectSceneSurfaceBounds is { } surface
            && contact.Source.Role != SceneInputDeviceRole.HollyBoard
            && surface.Width > 0
            && surface.Height > 0)
        {
            var logicalPoint = MapDirectScenePosition(
                contact.ScreenPosition, surface, Bounds.Size);
            return MapProjectionInput(
                logicalPoint, contact.Source.Contact, surface, board: false);
        }
        if (TryMapPointerPosition(contact.Source, default,
            contact.ScreenPosition, out var point))
        {
            return point;
        }
        return default;
    }

    /// <summary>
    /// The mapping is cached per contact on first use and reused until the contact is removed.
    /// Without projection options the position passes through unchanged and nothing is cached. When
    /// mirrored, with width 800, x 100 becomes 700; Y is never changed.
    /// </summary>
    private Point MapProjectionInput(
        Point position, PointerContactKey contact, Rect? surface, bool board)
    {
        if (!_projectionInputMappings.TryGetValue(contact, out var mapping))
        {
            var options = _projectionInteraction?.ProjectionInputOptions(
                surface, board);
            if (options is null)
                return position;
            mapping = options.MirrorHorizontal
                ? (-1, (float)Bounds.Width)
                : (1, 0);
            _projectionInputMappings[contact] = mapping;
        }
        return new(position.X * mapping.Scale + mapping.Offset, position.Y);
    }

    /// <summary>
    /// Fits the canvas into the surface at the smaller ratio, centred, then inverts that. Surface
    /// (0,0,1920,1200) with canvas 960×540 gives scale 2, a presented 1920×1080, top 60, so screen
    /// (960,660) maps to (480,300). Results are clamped to the canvas, and any non-positive size
    /// gives (0,0).
    /// </summary>
    internal static Point MapDirectScenePosition(
        Point screenPosition, Rect surfaceBounds, Size canvasSize)
    {
        if (surfaceBounds.Width <= 0
            || surfaceBounds.Height <= 0
            || canvasSize.Width <= 0
            || canvasSize.Height <= 0)
        {
            return default;
        }
        var scale = Math.Min(
            surfaceBounds.Width / canvasSize.Width,
            surfaceBounds.Height / canvasSize.Height);
        var presentedWidth = canvasSize.Width * scale;
        var presentedHeight = canvasSize.Height * scale;
        var left = surfaceBounds.X + (surfaceBounds.Width - presentedWidth) / 2;
        var top = surfaceBounds.Y + (surfaceBounds.Height - presentedHeight) / 2;
        return new(
            Math.Clamp((screenPosition.X - left) / scale, 0, canvasSize.Width),
            Math.Clamp((screenPosition.Y - top) / scale, 0, canvasSize.Height));
    }

    /// <summary>
    /// Throws rather than guessing when the canvas has no top level or the point cannot be
    /// translated.
    /// </summary>
    internal (Visual Root, Point Point) GetPhysicalPresentationPoint(
        Point canvasPosition)
    {
        if (_topLevel is not { } root)
            throw new InvalidOperationException(
                "Physical pointer presentation root is unavailable.");
        if (this.TranslatePoint(canvasPosition, root) is not { } point)
            throw new InvalidOperationException(
                "Physical pointer position cannot be translated to the "
                + "presentation root.");
        return (root, point);
    }

    /// <summary>
    /// The cached mapping is dropped first in every branch.
    /// </summary>
    private void CompleteCancelledPhysicalPointer(IPointer pointer)
    {
        if (_physicalPointerSources.TryGetValue(pointer.Id, out var source))
        {
            _projectionInputMappings.Remove(source.Contact);
        }
        // A rejected pointer is finished on its own: it is completed, any capture this canvas
        // holds is released, and state is force-published without cancelling other gestures.
        if (_rejectedPointerIds.Remove(pointer.Id))
        {
            CompleteOwnedPointer(pointer);
            if (ReferenceEquals(pointer.Captured, this))
                pointer.Capture(null);
            PublishInteractionState(force: true);
            return;
        }
        // A cancelled owned or known physical pointer aborts the whole interaction, not just that
        // contact.
        if (OwnsPointer(pointer)
            || _physicalPointerSources.ContainsKey(pointer.Id))
        {
            CancelInteraction(preserveTouchIndicators: false,
                preserveContactGeneration: false, cancelledExternally: true);
            return;
        }
        _physicalPointerSources.Remove(pointer.Id);
        _physicalPointerScreenPositions.Remove(pointer.Id);
    }

    /// <summary>
    /// A stored physical screen position wins. Otherwise the position is taken relative to the top
    /// level, or to the canvas when detached, and converted to screen space only when the top level
    /// is a Window.
    /// </summary>
    private Point GetPointerScreenPosition(PointerEventArgs e)
    {
        if (_physicalPointerScreenPositions.TryGetValue(
            e.Pointer.Id, out var physicalPosition))
        {
            return physicalPosition;
        }
        var position = _topLevel is null
            ? e.GetPosition(this)
            : e.GetPosition(_topLevel);
        return _topLevel is Window window
            ? GetScreenPosition(window, position)
            : position;
    }

    /// <summary>
    /// Scales the logical point by RenderScaling and adds the window position. A window at (100,50)
    /// with scaling 1.5 maps (200,100) to (400,200).
    /// </summary>
    private static Point GetScreenPosition(Window window, Point topLevelPosition) =>
        new(
            window.Position.X + (topLevelPosition.X * window.RenderScaling),
            window.Position.Y + (topLevelPosition.Y * window.RenderScaling));

    /// <summary>
    /// Every mouse pointer shares the key "avalonia:mouse", while touch and pen get a key per
    /// pointer id. An unknown pointer type throws.
    /// </summary>
    private static ScenePointerSource CreateFallbackPointerSource(IPointer pointer)
    {
        var kind = pointer.Type switch
        {
            PointerType.Mouse => ScenePointerKind.Mouse,
            PointerType.Touch => ScenePointerKind.Touch,
            PointerType.Pen => ScenePointerKind.Pen,
            _ => throw new ArgumentOutOfRangeException(nameof(pointer), pointer.Type,
                "Unknown Avalonia pointer type.")
        };
        // A routed pointer carries no persistent device id, so no device assignment can match it.
        var resolution = SceneInputDeviceRoleResolver.Resolve(kind, null, null, null);
        return new(new PointerContactKey(
            kind == ScenePointerKind.Mouse
                ? "avalonia:mouse"
                : $"pointer-unresolved:routed:{pointer.Id}", pointer.Id),
            kind, resolution.Role, resolution.Status, null);
    }

    /// <summary>
    /// Decides from the source together with both routing flags and whether calibration is valid.
    /// </summary>
    private SceneInputRoutingDecision EvaluatePointerRouting(ScenePointerSource source)
    {
        return SceneInputRoutingPolicy.Evaluate(source,
            _isStudioInputRoutingEnabled, _isBoardInputRoutingEnabled,
            _calibrationTransform?.IsValid == true);
    }

    /// <summary>
    /// True while any pointer-driven authoring state is in progress, from stroke creation to pinch
    /// sessions and overlay captures.
    /// </summary>
    internal bool HasActiveGesture =>
        _animationPointer is not null
        || _multiTouch.Count > 0
        || _activeStrokes.Count > 0
        || _activeStrokeCreations.Count > 0
        || _isDragging
        || _selectionRect is not null
        || _currentTool is SelectionToolState { HasRectangleSelection: true }
        || _overlays.HasCapture
        || _elementControlsOverlay.HasPointerCapture
        || _wheelScaleScope is not null
        || _selectionPinchSession?.IsActive == true;

    internal void CancelActiveInteractionForCommandBoundary()
    {
        if (!HasActiveGesture)
            return;
        // Scene capture mutations cannot overlap an active authoring gesture.
        // CancelInteraction restores gesture preview state without committing
        // the unfinished drag, creation, selection or multitouch change.
        CancelInteraction(preserveTouchIndicators: false,
            preserveContactGeneration: false, cancelledExternally: true);
    }

    /// <summary>
    /// True only when the current tool implements IExternalInputLeaseOwner and reports an active
    /// lease.
    /// </summary>
    private bool CurrentToolOwnsExternalInputLease =>
        _currentTool is IExternalInputLeaseOwner
        {
            HasActiveInputLease: true
        };

    /// <summary>
    /// Only the interact tool can hold the keyboard lease.
    /// </summary>
    internal bool HasExternalKeyboardInputLease =>
        _currentTool is InteractToolState { HasKeyboardInputLease: true };
}
