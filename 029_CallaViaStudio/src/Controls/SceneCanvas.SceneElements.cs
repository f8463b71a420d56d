/*
 * Manages the element side of the canvas: creating and removing elements through undo scopes,
 * giving new elements a front z-index, tracking in-flight strokes per pointer, tearing down
 * gestures, and binding the scene and the project's pinned elements to render providers and change
 * subscriptions. A stroke runs from BeginActiveStroke, which opens a creation scope for one
 * pointer id, to CompleteActiveStroke, which commits or cancels that scope and raises the stroke
 * events. CancelInteraction and its lighter single-pointer variant share the
 * _isCancellingInteraction guard, so teardown calls that loop back through capture-lost or nested
 * cancels return early. SetScene and SetProject unhook the outgoing bindings before wiring the new
 * ones. Once domain bindings are detached, both only store the reference. PublishInteractionState
 * forwards changes in HasActiveGesture to the interaction gate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Services;
using SkiaSharp;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.Engine.Projection;
using System.Timers;
using System.Security.Cryptography;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// Raises the routed InputContextChangedEvent from this control, so handlers higher in the
    /// visual tree hear of the change.
    /// </summary>
    internal void NotifyInputContextChanged()
    {
        RaiseEvent(new RoutedEventArgs(InputContextChangedEvent));
    }

    /// <summary>
    /// Reports only changes: the gate hears nothing if HasActiveGesture matches the last published
    /// value, unless force is set. Teardown paths use force to resync the gate whether or not the
    /// value changed.
    /// </summary>
    private void PublishInteractionState(bool force = false)
    {
        var current = HasActiveGesture;
        if (!force && _lastPublishedInteractionState == current) return;
        // The cached value updates even when no gate is attached, so a gate attached later gets a
        // report only on the next change or forced publish.
        _lastPublishedInteractionState = current;
        _interactionGate?.ReportGestureState(current);
    }

    /// <summary>
    /// Assigns the new element a top z-index and returns a scope that brackets
    /// its creation. <c>Commit()</c> yields one undo step; <c>Dispose()</c>
    /// without commit rolls back.
    /// Returns null if there is no scene or no undoable ops.
    /// </summary>
    internal IElementCreationScope? BeginElementCreation(SceneElement element)
    {
        if (_scene is null || _undoableOps is null) return null;

        // This runs only after both null checks pass, so a call that returns null leaves the
        // element's ZIndex unchanged.
        AssignNewElementTopZIndex(element);

        return _undoableOps.BeginElementCreation(_scene, element);
    }

    /// <summary>
    /// Finds the front z-index among scene and pinned elements on layerHint. It returns 0 when
    /// there are none and max + 1 in the usual case. When the top value is already int.MaxValue it
    /// renumbers every matching element 0..n-1 in its current order and returns n. For example,
    /// values {5, MaxValue, 5} become 0, 2, 1 and the result is 3. Unlike
    /// AssignNewElementTopZIndex, this can change ZIndex on existing elements.
    /// </summary>
    internal int GetFrontZIndexForNewElement(int layerHint)
    {
        int max = int.MinValue;
        int count = 0;
        foreach (var sceneElement in Elements)
        {
            if (sceneElement.LayerHint != layerHint) continue;
            max = Math.Max(max, sceneElement.ZIndex);
            count++;
        }
        foreach (var pinnedElement in PinnedElements)
        {
            if (pinnedElement.LayerHint != layerHint) continue;
            max = Math.Max(max, pinnedElement.ZIndex);
            count++;
        }

        if (count == 0) return 0;
        if (max < int.MaxValue) return max + 1;

        // Indexing before the sort records enumeration position (scene elements first, then
        // pinned), so elements with equal ZIndex keep that order when they are renumbered.
        var active = Elements.Concat(PinnedElements)
            .Where(element => element.LayerHint == layerHint)
            .Select((element, index) => new { Element = element, Index = index })
            .OrderBy(item => item.Element.ZIndex)
            .ThenBy(item => item.Index)
            .Select(item => item.Element)
            .ToArray();
        for (var i = 0; i < active.Length; i++)
            active[i].ZIndex = i;
        return active.Length;
    }

    /// <summary>
    /// Returns a scope that brackets <c>RemoveElement</c>/<c>ClearElements</c>
    /// on the scene. Null when there is no scene or no undoable ops.
    /// </summary>
    internal IElementRemovalScope? BeginElementRemoval()
    {
        if (_scene is null || _undoableOps is null) return null;
        return _undoableOps.BeginElementRemoval(_scene);
    }

    internal IVectorEraseScope? BeginVectorErase()
    {
        if (_scene is null || _undoableOps is null) return null;
        return _undoableOps.BeginVectorErase(_scene);
    }

    /// <summary>
    /// Keeps one creation scope and one element per pointer id. If it returns false (no scene or no
    /// undoable ops), neither dictionary is touched and nothing is published.
    /// </summary>
    internal bool BeginActiveStroke(int pointerId, SceneElement element)
    {
        var creation = BeginElementCreation(element);
        if (creation is null) return false;
        // A pointer that already has a stroke in flight has its earlier creation cancelled and
        // disposed, which rolls that element back before the new one takes its slot.
        if (_activeStrokeCreations.Remove(pointerId, out var previousCreation))
        {
            previousCreation.Cancel();
            previousCreation.Dispose();
        }
        _activeStrokeCreations[pointerId] = creation;
        _activeStrokes[pointerId] = element;
        PublishInteractionState();
        return true;
    }

    internal void CompleteActiveStroke(int pointerId, bool commit)
    {
        // The element is removed from tracking first, so the pointer's slot is freed even when
        // commit or cancel throws.
        _activeStrokes.Remove(pointerId, out var element);
        bool committed = false;
        if (_activeStrokeCreations.Remove(pointerId, out var creation))
        {
            try
            {
                if (commit)
                {
                    // StrokeCommitting runs while the creation scope is still open, before Commit,
                    // so handlers see the element before its undo step is recorded.
                    if (element is not null && _scene is not null)
                        StrokeCommitting?.Invoke(_scene, element);
                    creation.Commit();
                    // This is set only after Commit returns. If Commit or a StrokeCommitting
                    // handler throws, StrokeCommitted does not fire, and the finally block still
                    // disposes the scope.
                    committed = true;
                }
                else
                {
                    creation.Cancel();
                }
            }
            finally { creation.Dispose(); }
        }
        else if (!commit && element is not null)
        {
            _scene?.RemoveElement(element);
        }
        PublishInteractionState();
        // StrokeCommitted fires last, after the scope is disposed and the gesture state is
        // published, and only for a stroke that actually committed.
        if (committed && element is not null && _scene is not null)
            StrokeCommitted?.Invoke(_scene, element);
    }

    public event Action<Scene, SceneElement>? StrokeCommitting;
    public event Action<Scene, SceneElement>? StrokeCommitted;

    /// <summary>
    /// Cancels and disposes every open creation scope, then also removes each tracked element from
    /// the scene directly. Both dictionaries are emptied.
    /// </summary>
    internal void CancelActiveStrokes()
    {
        foreach (var creation in _activeStrokeCreations.Values)
        {
            creation.Cancel();
            creation.Dispose();
        }
        _activeStrokeCreations.Clear();
        foreach (var (_, element) in _activeStrokes)
            _scene?.RemoveElement(element);
        _activeStrokes.Clear();
        InvalidateVisual();
        PublishInteractionState();
    }

    // The flags after cancelTriggerPick come from callers of other generations: the cancel below
    // never commits, restores or keeps indicators, so restoreOriginal, commitOpen, releasePointers,
    // fromFocusLoss, notify, userCancelled, suppressClickSelection, preserveTouchIndicators,
    // preserveContactGeneration, cancelledExternally and cancelVisuals ask for nothing more.
    private void CancelInteraction(
        bool clearSelection = false,
        bool stopTextEditing = false,
        bool recreateTool = true,
        int? trackerBindingToPreserve = null,
        bool cancelTriggerPick = true,
        bool cancelTextEdit = false,
        bool markPointersRejected = false,
        bool updatePointerCapture = true,
        bool restoreOriginal = false,
        bool commitOpen = false,
        bool releasePointers = true,
        bool fromFocusLoss = false,
        bool notify = true,
        bool userCancelled = true,
        bool suppressClickSelection = false,
        bool preserveTouchIndicators = false,
        bool preserveContactGeneration = false,
        bool cancelledExternally = false,
        bool cancelVisuals = true)
    {
        // cancelTextEdit is folded into stopTextEditing before the reentrancy check, so either
        // flag stops editing.
        stopTextEditing |= cancelTextEdit;
        // A cancel already under way (for example, from a capture loss raised by ReleaseCapture
        // below) makes nested calls return at once.
        if (_isCancellingInteraction)
            return;

        _isCancellingInteraction = true;
        // The tool type is captured before teardown, so the tool recreated at the end is the same
        // kind.
        var toolType = _currentToolType;
        try
        {
            ClearAnimationPointer();
            if (cancelTriggerPick && (_animationInspector?.IsPickingTriggerTargetFor(_scene) ?? false))
                _animationInspector.CancelTriggerTargetPick();

            // Discard the multi-touch ledger explicitly.
            _multiTouch.ResetAll();
            _gestureArbiter.Cancel();
            _rejectedPointerIds.Clear();
            // The pointers to reject are snapshotted before CancelOwnedPointers runs, so the list
            // holds the pointers owned when the cancel began.
            IPointer[] stillDown = markPointersRejected ? _ownedPointers.Values.ToArray() : [];
            CancelOwnedPointers(trackerBindingToPreserve);
            // Pointers that are still down are ignored until they are released; without
            // updatePointerCapture the canvas keeps capturing them so their release arrives here.
            foreach (var pointer in stillDown)
            {
                if (updatePointerCapture) _rejectedPointerIds.Add(pointer.Id);
                else RejectOwnedPointerUntilRelease(pointer);
            }
            _toolAreaOverlay.HideAll();
            _toolAreaPointerId = null;
            ResetFourFingerMenuGesture();
            _physicalEraserTool.OnDeactivated();
            _physicalEraserPointerIds.Clear();
            ClearInteractiveKeyboardRouting();

            if (stopTextEditing)
                StopTextEditing(commit: false);

            // Cancel any in-flight pen stroke — the element was already added to
            // the scene on pointer-down, so withdraw it rather than committing a
            // partial stroke.
            CancelActiveStrokes();
            CompleteGestureSideEffects(true);

            // The tool is nulled here and rebuilt only when recreateTool is set. With recreateTool
            // false, _currentTool stays null until the caller creates one, as SetScene does after
            // rebinding.
            _currentTool?.OnDeactivated();
            _currentTool = null;
            _transformOverlay.CancelInteraction();
            _selectionOverlay.EndResize();
            _curveControlOverlay.CancelInteraction();
            _overlays.ReleaseCapture();

            // Clear wheel scale state
            StopWheelScaleTimer();
            // Rolling back before disposal reverts the wheel scaling applied so far.
            _wheelScaleScope?.Rollback();
            _wheelScaleScope?.Dispose();
            _wheelScaleScope = null;

            _isDragging = false;
            SetSelectionRect(null);
            _selectionStartPoint = null;
            // Resets the pinch baseline to the identity scale, so the next pinch measures from 1.
            _lastPinchScale = 1.0;

            if (clearSelection)
                _selection.Clear();

            if (recreateTool)
            {
                _currentTool = SceneToolRegistry.Create(toolType, this);
                _currentTool.OnActivated();
            }
        }
        finally
        {
            // The finally block always clears the guard and forces a publish, so the gate is
            // resynced even if a teardown step throws.
            _isCancellingInteraction = false;
            PublishInteractionState(force: true);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// A narrower cancel for a single-pointer tool gesture. It leaves the multi-touch ledger,
    /// gesture arbiter, owned pointers and selection alone. It always stops text editing without
    /// committing and always recreates the current tool. The wheel scale scope is closed rather
    /// than rolled back.
    /// </summary>
    private void CancelSinglePointerToolGesturePreservingPointers()
    {
        if (_isCancellingInteraction)
            return;

        _isCancellingInteraction = true;
        var toolType = _currentToolType;
        try
        {
            ClearAnimationPointer();
            StopTextEditing(commit: false);
            CancelActiveStrokes();
            _currentTool?.OnDeactivated();
            _transformOverlay.CancelInteraction();
            _selectionOverlay.EndResize();
            _curveControlOverlay.CancelInteraction();
            _overlays.ReleaseCapture();
            _isDragging = false;
            SetSelectionRect(null);
            _selectionStartPoint = null;
            StopWheelScaleTimer();
            CloseWheelScaleScope();
            _currentTool = SceneToolRegistry.Create(toolType, this);
            _currentTool.OnActivated();
        }
        finally
        {
            _isCancellingInteraction = false;
            PublishInteractionState(force: true);
        }
    }

    /// <summary>
    /// Can be called repeatedly: after the first call the timer is null and later calls return
    /// immediately.
    /// </summary>
    private void StopWheelScaleTimer()
    {
        if (_wheelScaleIdleTimer is null) return;
        _wheelScaleIdleTimer.Stop();
        _wheelScaleIdleTimer.Dispose();
        _wheelScaleIdleTimer = null;
    }

    /// <summary>
    /// Handles capture loss in order: it clears the animation pointer if it matches, notifies the
    /// element-controls HUD, and records a diagnostic. The first matching case then decides the
    /// result: a cancel in progress, a rejected pointer, an unowned pointer, an owned pointer that
    /// has left the multi-touch set, and finally a full cancel if a gesture is still active.
    /// </summary>
    private void OnCanvasPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_animationPointer?.Pointer == e.Pointer)
            ClearAnimationPointer();
        _elementControlsOverlay.PointerLost(e.Pointer);
        var captureLostSource = TryGetPointerSource(e.Pointer, out var captureLostPointer)
            ? captureLostPointer
            : (ScenePointerSource?)null;
        RecordGestureDiagnostic(
            "routed",
            "capture-lost",
            captureLostSource,
            reason: _isCancellingInteraction ? "interaction-cancelling" : null);
        // Capture losses raised by the canvas's own teardown arrive while the guard is set, and
        // they only publish state.
        if (_isCancellingInteraction)
        {
            PublishInteractionState();
            return;
        }
        // A rejected pointer that loses capture counts as released: its ownership is completed and
        // its id leaves the rejected set.
        if (_rejectedPointerIds.Remove(e.Pointer.Id))
        {
            CompleteOwnedPointer(e.Pointer);
            PublishInteractionState(force: true);
            return;
        }
        if (!OwnsPointer(e.Pointer))
        {
            PublishInteractionState();
            return;
        }

        // A pointer that is no longer part of the multi-touch set only has its
        // ownership released.
        if (TryGetPointerSource(e.Pointer, out var source) && !_multiTouch.Contains(source.Contact))
        {
            CompleteOwnedPointer(e.Pointer);
            PublishInteractionState(force: true);
            return;
        }

        if (HasActiveGesture)
            CancelInteraction(
                clearSelection: false,
                stopTextEditing: false,
                recreateTool: true,
                trackerBindingToPreserve: null,
                cancelTriggerPick: true);
        else
            PublishInteractionState();
    }

    /// <summary>
    /// Stores the lasso rectangle and publishes it to the projection state as fractions of the
    /// control size, clipped to the bounds. For example, bounds 800x600 and rect (700,500,200,200)
    /// clip to (700,500,100,100), giving (0.875, 0.833, 0.125, 0.167). A null rect, zero-size
    /// bounds or an empty intersection publishes null.
    /// </summary>
    internal void SetSelectionRect(Rect? rect)
    {
        _selectionRect = rect;
        _selectionOverlay.SetLassoRect(rect);

        ProjectionSelectionArea? selectionArea = null;
        if (rect.HasValue && Bounds.Width > 0 && Bounds.Height > 0)
        {
            var clipped = rect.Value.Intersect(new Rect(Bounds.Size));
            if (clipped.Width > 0 && clipped.Height > 0)
            {
                selectionArea = new ProjectionSelectionArea(
                    (float)(clipped.X / Bounds.Width),
                    (float)(clipped.Y / Bounds.Height),
                    (float)(clipped.Width / Bounds.Width),
                    (float)(clipped.Height / Bounds.Height));
            }
        }

        ProjectionOverlayState.Instance.SetSelectionArea(this, selectionArea);
    }
    public event EventHandler<IEnumerable<SceneElement>>? SelectionChanged;
    public event EventHandler? CopyRequested;
    public event EventHandler? CutRequested;
    public event EventHandler? PasteRequested;

    /// <summary>
    /// Fires when a swipe gesture resolves to a navigation direction.
    /// </summary>
    internal event EventHandler<GestureNavigationResult>? SwipeNavigationRequested;

    /// <summary>
    /// Fires when the user picks an action from the post-recording radial menu.
    /// </summary>
    internal event Action<PostRecordingMenuAction>? PostRecordingActionRequested;

    /// <summary>
    /// The menu is centred at the last gesture menu position, or at the canvas centre when there is
    /// none. The overlay returns the centre it actually used, and that centre is normalised for the
    /// projection state.
    /// </summary>
    internal void ShowPostRecordingMenu()
    {
        var center = ResolvePostRecordingMenuCenter(
            Bounds.Size,
            ProjectionOverlayState.Instance.LastGestureMenuPosition);
        var menuCenter = _radialDrawingMenuOverlay.ShowPostRecording(center, Bounds.Size);
        // Projection is updated only when the bounds are non-zero, which avoids dividing by zero
        // before layout.
        if (Bounds.Width > 0 && Bounds.Height > 0)
        {
            ProjectionOverlayState.Instance.SetRadialDrawingMenu(
                true,
                (float)(menuCenter.X / Bounds.Width),
                (float)(menuCenter.Y / Bounds.Height),
                (int)CurrentTool,
                DrawingSettings.ColorHex,
                RadialDrawingMenuOverlay.PostRecordingPage);
        }
        PublishInteractionState(force: true);
        RefreshRadialMenu();
    }

    /// <summary>
    /// Scales a normalised position to canvas pixels. With a 1000x500 canvas, (0.2, 0.6) gives
    /// (200, 300), and null gives the centre (500, 250).
    /// </summary>
    internal static Point ResolvePostRecordingMenuCenter(Size canvasSize, (float X, float Y)? lastPosition) =>
        lastPosition is { } position
            ? new Point(position.X * canvasSize.Width, position.Y * canvasSize.Height)
            : new Point(canvasSize.Width / 2, canvasSize.Height / 2);

    internal void HidePostRecordingMenu()
    {
        _radialDrawingMenuOverlay.Hide(true);
    }

    public Scene? Scene => _scene;
    public IReadOnlyList<SceneElement> Elements => _scene?.Elements ?? Array.Empty<SceneElement>();
    /// <summary>
    /// Pinned elements belong to the project, not the scene, and the list is empty when no project
    /// is set.
    /// </summary>
    public IReadOnlyList<SceneElement> PinnedElements => (IReadOnlyList<SceneElement>?)_project?.PinnedElements ?? Array.Empty<SceneElement>();

    /// <summary>
    /// While detached, this only stores the project. The same instance again is a no-op. Otherwise
    /// the old project's pin handler and element subscriptions are unhooked, and the new project's
    /// pins are subscribed and given providers.
    /// </summary>
    public void SetProject(CallaVia.Studio.Domain.Project.Project? project)
    {
        if (_domainBindingsDetached)
        {
            _project = project;
            return;
        }

        if (ReferenceEquals(_project, project))
            return;

        // Unwire previously-bound pin slots: drop their per-element wrappers
        // from the factory and unhook change subscriptions.
        if (_project is not null)
        {
            _project.PinnedElementsChanged -= OnPinnedElementsChanged;
            foreach (var pin in _project.PinnedElements)
            {
                UnsubscribeElementChanges(pin);
                // Scene elements share the provider factory, so a pin that is also in the current
                // scene keeps its provider.
                if (_scene?.Elements.Contains(pin) != true)
                    _providerFactory.RemoveProvider(pin);
            }
        }

        _project = project;

        // Drop the transient HUD overlay if it is pointing at an element that
        // no longer exists in the scene or the new project.
        var hudElement = _elementControlsOverlay.Element;
        // _project is already the new project here, so PinnedElements reflects the new pins when
        // checking whether the HUD target still exists.
        if (hudElement is not null
            && !Elements.Contains(hudElement)
            && !PinnedElements.Contains(hudElement))
        {
            _elementControlsOverlay.SetElement(null);
        }

        if (_project is not null)
        {
            _project.PinnedElementsChanged += OnPinnedElementsChanged;
            SyncPinnedProviders();
        }
        MarkMutationOccurred();
        InvalidateVisual();
    }

    /// <summary>
    /// Keeps providers and subscriptions in step with the project's pin list, after dropping a
    /// detached interactive target and a HUD whose element has disappeared. Every change ends by
    /// marking a mutation and invalidating the visual.
    /// </summary>
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        CancelDetachedInteractiveTarget();

        var hudElement = _elementControlsOverlay.Element;
        if (hudElement is not null
            && !Elements.Contains(hudElement)
            && !PinnedElements.Contains(hudElement))
        {
            _elementControlsOverlay.SetElement(null);
        }

        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    // Each added pin gets a render provider and a change subscription.
                    _providerFactory.EnsureProvider(element);
                    SubscribeElementChanges(element);
                }
                break;

            case SceneElementChangeType.Removed:
                foreach (var element in e.AffectedElements)
                {
                    // Elements still present in the scene keep their provider
                    // and subscriptions.
                    if (_scene?.Elements.Contains(element) != true)
                    {
                        UnsubscribeElementChanges(element);
                        _providerFactory.RemoveProvider(element);
                    }
                }
                break;

            case SceneElementChangeType.Cleared:
                ClearElementSubscriptions();
                _providerFactory.Clear();
                // Clear only wiped the pin list; the scene's own elements are
                // still in place. Rebuild in the same order SetScene does
                // (scene, then pins).
                SyncProviders();
                SyncPinnedProviders();
                break;
        }

        MarkMutationOccurred();
        InvalidateVisual();
    }

    /// <summary>
    /// Gives every current pin a provider and a change subscription. It does nothing when there is
    /// no project.
    /// </summary>
    private void SyncPinnedProviders()
    {
        if (_project is null) return;
        foreach (var element in _project.PinnedElements)
        {
            _providerFactory.EnsureProvider(element);
            SubscribeElementChanges(element);
        }
    }

    public long DataVersion => _dataVersion;

    /// <summary>
    /// Rebinding order: capture the tool type and, if asked, the drawing menu centre; cancel all
    /// interaction without recreating the tool; unhook the old scene and clear providers; bind the
    /// new scene, then the pins; and finally create the tool and publish state.
    /// </summary>
    public void SetScene(Scene? scene, bool preserveDrawingMenu = false)
    {
        // After the domain bindings are detached, only keep track of the scene
        // reference without rebinding.
        if (_domainBindingsDetached)
        {
            _scene = scene;
            return;
        }

        var toolType = _currentToolType;
        // The menu centre is read before the teardown below, and only when a new scene is given.
        var drawingMenuCenter = preserveDrawingMenu && scene is not null
            ? _radialDrawingMenuOverlay.HistoryNavigationCenter
            : null;
        // recreateTool is false because the tool is created after the new scene is bound, further
        // down.
        CancelInteraction(
            clearSelection: true,
            stopTextEditing: true,
            recreateTool: false,
            trackerBindingToPreserve: null,
            cancelTriggerPick: true);
        SetActiveBrowser(null);
        SetActiveMedia(null);

        // Unwire the outgoing scene first so subscriptions/wrappers don't leak.
        if (_scene is not null)
            _scene.ElementsChanged -= OnSceneElementsChanged;
        ClearElementSubscriptions();
        _providerFactory.Clear();

        _selection.Clear();
        _scene = scene;
        // Points the change notifier at the new scene, or at null.
        _changeNotifier.SetScene(scene);

        if (_scene is not null)
        {
            _scene.ElementsChanged += OnSceneElementsChanged;
            SyncProviders();
        }

        // Rebind to the project's pinned set. The factory was just cleared so
        // any old pin providers are already gone.
        SyncPinnedProviders();

        _currentTool = SceneToolRegistry.Create(toolType, this);
        _currentTool.OnActivated();
        MarkMutationOccurred();
        PublishInteractionState(force: true);
        EnsureActiveRichTextView();

        // A preserved menu is reopened at the same centre with an empty set.
        if (drawingMenuCenter is { } preservedCenter)
            ShowDrawingMenu(preservedCenter, new HashSet<int>());

        InvalidateVisual();
    }

    /// <summary>
    /// Without a scene or undoable ops the call is a no-op and ZIndex is left alone. Otherwise the
    /// z-index is set before the element goes through the undoable add.
    /// </summary>
    public void AddElement(SceneElement element)
    {
        if (_scene is null || _undoableOps is null) return;

        AssignNewElementTopZIndex(element);

        _undoableOps.AddElement(_scene, element);
    }

    /// <summary>
    /// Places the element in front of the others on its layer, skipping the element itself in case
    /// it is already listed. Others at {0, 3} give 4; no others gives 0. If the top is
    /// int.MaxValue, the element gets int.MaxValue and ties with it, and no renumbering takes
    /// place.
    /// </summary>
    private void AssignNewElementTopZIndex(SceneElement element)
    {
        int max = int.MinValue;
        var hasOthers = false;
        foreach (var sceneElement in Elements)
        {
            if (ReferenceEquals(sceneElement, element)) continue;
            if (sceneElement.LayerHint != element.LayerHint) continue;
            hasOthers = true;
            max = Math.Max(max, sceneElement.ZIndex);
        }
        foreach (var pinnedElement in PinnedElements)
        {
            if (ReferenceEquals(pinnedElement, element)) continue;
            if (pinnedElement.LayerHint != element.LayerHint) continue;
            hasOthers = true;
            max = Math.Max(max, pinnedElement.ZIndex);
        }

        element.ZIndex = !hasOthers ? 0 : max == int.MaxValue ? int.MaxValue : max + 1;
    }

    /// <summary>
    /// Removal goes through the undoable ops. It is a no-op without a scene or undoable ops.
    /// </summary>
    public void RemoveElement(SceneElement element)
    {
        if (_scene is null || _undoableOps is null) return;

        _undoableOps.RemoveElement(_scene, element);
    }

    /// <summary>
    /// Clearing goes through the undoable ops. It is a no-op without a scene or undoable ops.
    /// </summary>
    public void ClearElements()
    {
        if (_scene is null || _undoableOps is null) return;

        _undoableOps.ClearElements(_scene);
    }

    public IReadOnlyList<SceneElement> GetElements() => Elements;

    /// <summary>
    /// If the active draft already edits this element and its editor exists, the editor is
    /// refocused and an appearance update is queued instead of restarting the edit. Otherwise the
    /// core start runs.
    /// </summary>
    internal void StartTextEditing(
        SceneElement element,
        GeometricCalloutAnchor calloutAnchor = GeometricCalloutAnchor.None)
    {
        var draft = _editingDraft;
        if (draft is not null &&
            ReferenceEquals(draft, _textEditingCoordinator?.Active) &&
            ReferenceEquals(draft.Source, element) &&
            _editingTextBox is { } activeEditor)
        {
            activeEditor.Focus();
            QueueRichTextAppearanceUpdate();
            return;
        }
        StartTextEditingCore(element, calloutAnchor, null, true);
    }
}
