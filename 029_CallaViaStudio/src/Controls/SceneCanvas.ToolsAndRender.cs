/*
 * Handles tool switching, cursor mapping, scene transitions, drawing-settings sync, frame-source
 * wiring, visual-tree attach/detach and the per-frame render of the scene canvas. SetTool cancels
 * the running interaction, builds a new tool through SceneToolRegistry and publishes the change.
 * Frame callbacks from a background thread pass a generation check and an interlocked flag, so a
 * burst of frames posts at most one UI-thread invalidation. DetachDomainBindings tears down
 * providers, the draw operation and event subscriptions, and OnAttachedToVisualTree rebuilds them.
 * Render draws nothing while detached; otherwise it configures the shared draw operation each
 * frame, then draws text scrollbars and overlays above it.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    internal void SetActiveImage(SceneElement element)
    {
        _elementControlsOverlay.SetElement(element);
    }

    /// <summary>
    /// Fires whenever the active tool changes so the host can sync UI.
    /// </summary>
    public event System.EventHandler<InkTool>? ToolChanged;

    /// <summary>
    /// The currently active drawing tool.
    /// </summary>
    public InkTool CurrentTool => _currentToolType;

    /// <summary>
    /// Only the interact tool carries a captured window interaction state; every other tool reports
    /// None.
    /// </summary>
    internal CapturedWindowInteractionState CurrentCapturedWindowInteractionState =>
        _currentTool is InteractToolState interactive
            ? interactive.WindowInteractionState
            : CapturedWindowInteractionState.None;

    /// <summary>
    /// Changes the active tool.
    /// </summary>
    /// <param name="tool">The tool to switch to.</param>
    public void SetTool(InkTool tool)
    {
        // The settings are updated before the early return, so reselecting the current tool still
        // records it in DrawingSettings.
        DrawingSettings.SetActiveTool(tool);
        // The null check lets the first call create a tool even when the requested type already
        // matches _currentToolType.
        if (tool == _currentToolType && _currentTool is not null)
            return;

        // The old tool's gesture and tool-area indicator are torn down before the swap. Clearing
        // the pointer id makes RefreshToolAreaIndicatorAppearance return early until a new pointer
        // owns the indicator.
        CancelInteraction();
        _toolAreaOverlay.HideAll();
        _toolAreaPointerId = null;

        _currentToolType = tool;
        // Shape and ink creation tools get the crosshair creation cursor. Any other tool passes
        // null, which resets the canvas cursor.
        SetInteractionCursor(tool is InkTool.Pen
            or InkTool.Eraser
            or InkTool.Rectangle
            or InkTool.Ellipse
            or InkTool.Square
            or InkTool.Circle
            or InkTool.Triangle
            or InkTool.Polygon
            or InkTool.Line
            or InkTool.Arrow
            or InkTool.CurvedArrow
            or InkTool.Pie
            or InkTool.Star
            or InkTool.Clown
            or InkTool.Heart
            or InkTool.Cube
            or InkTool.ShutterBug
            or InkTool.Rectangle3D
            or InkTool.ScrollingTextScreen
            or InkTool.GeometricCallout
            or InkTool.WordArt
                ? StandardCursorType.Cross
                : null);
        // An existing selection is kept only when switching to SelectionBrush.
        if (tool != InkTool.SelectionBrush)
            _selection.Clear();
        // The order is create, activate, notify listeners, then force-publish the interaction
        // state, so the host sees the new tool only after it is live.
        _currentTool = SceneToolRegistry.Create(tool, this);
        _currentTool.OnActivated();
        ToolChanged?.Invoke(this, tool);
        PublishInteractionState(force: true);
        InvalidateVisual();
    }

    internal void SetInteractionCursor(StandardCursorType? cursorType)
    {
        // Maps standard cursor kinds onto this canvas's own cursor instances. Unlisted kinds and
        // null give null, which restores the default cursor.
        var cursor = cursorType switch
        {
            StandardCursorType.Cross => ElementCreationCursor,
            StandardCursorType.Hand => ElementPointerCursor,
            StandardCursorType.SizeAll => ElementMoveCursor,
            StandardCursorType.TopLeftCorner => ResizeTopLeftBottomRightCursor,
            StandardCursorType.TopRightCorner => ResizeTopRightBottomLeftCursor,
            StandardCursorType.DragMove => ElementRotationCursor,
            _ => null,
        };

        // A reference check skips reassigning the cursor that is already set.
        if (ReferenceEquals(base.Cursor, cursor))
            return;

        base.Cursor = cursor;
    }

    internal void SetInteractionCursor(IPointer pointer, StandardCursorType? cursorType)
    {
        // Cursor feedback is routed to mouse pointers only; touch and pen
        // input keep their native platform cursor behavior.
        if (pointer.Type == PointerType.Mouse)
            SetInteractionCursor(cursorType);
    }

    internal void SetPlacementPreview(CallaVia.Studio.Domain.Rect2D? bounds)
    {
        // Converts the domain rectangle into an Avalonia Rect. A null bounds value clears the
        // placement preview.
        _selectionOverlay.SetPlacementRect(bounds is null
            ? null
            : new Rect(bounds.Value.X, bounds.Value.Y, bounds.Value.Width, bounds.Value.Height));
        InvalidateVisual();
    }

    /// <summary>
    /// Starts a scene-to-scene transition and repaints until it completes.
    /// </summary>
    /// <param name="transition">The transition descriptor.</param>
    public void StartTransition(ISceneTransition transition)
    {
        // When bindings are detached or the portable preview is ready, the transition is disposed
        // at once and any running timer is stopped, so nothing animates on this canvas.
        if (_domainBindingsDetached || (_scenePreview?.IsPortablePreviewReady ?? false))
        {
            transition.Dispose();
            _transitionTimer?.Stop();
            _transitionTimer = null;
            InvalidateVisual();
            return;
        }

        _sceneDrawOp.StartTransition(transition, Bounds.Size);

        _transitionTimer?.Stop();
        // A 16 ms interval gives roughly 60 repaints per second. Any previous timer was stopped
        // just above, so only one timer drives repaints.
        _transitionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _transitionTimer.Tick += (_, _) =>
        {
            // After completion one last invalidation still runs, so the final transition frame is
            // drawn before repainting stops.
            if (transition.IsComplete)
            {
                _transitionTimer?.Stop();
                _transitionTimer = null;
            }
            InvalidateVisual();
        };
        _transitionTimer.Start();
    }

    /// <summary>
    /// Swaps the <see cref="DrawingSettings"/> referenced by this canvas.
    /// </summary>
    public void SetDrawingSettings(DrawingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Passing the same instance is a no-op. Unsubscribing from the old settings before
        // subscribing to the new ones keeps exactly one handler attached.
        if (ReferenceEquals(DrawingSettings, settings))
            return;

        DrawingSettings.PropertyChanged -= OnDrawingSettingsPropertyChanged;
        DrawingSettings = settings;
        DrawingSettings.PropertyChanged += OnDrawingSettingsPropertyChanged;
        RefreshToolAreaIndicatorAppearance();
    }

    private void OnDrawingSettingsPropertyChanged(
        object? sender, PropertyChangedEventArgs eventArgs)
    {
        // A null or empty property name signals that all properties changed. Otherwise only
        // thickness, colour and opacity changes affect the indicator.
        if (eventArgs.PropertyName is null or "" or
            nameof(DrawingSettings.Thickness) or
            nameof(DrawingSettings.EraserThickness) or
            nameof(DrawingSettings.ColorHex) or
            nameof(DrawingSettings.Opacity))
        {
            RefreshToolAreaIndicatorAppearance();
        }
    }

    private void RefreshToolAreaIndicatorAppearance()
    {
        // A refresh needs both a visible indicator and a pointer that owns it.
        if (!_toolAreaOverlay.IsActive || _toolAreaPointerId is null)
            return;

        // The eraser counts as active when it is the selected tool or when the owning pointer is
        // in _physicalEraserPointerIds. The eraser takes precedence over RecentDetail.
        bool eraserActive = CurrentTool == InkTool.Eraser ||
            _physicalEraserPointerIds.Contains(_toolAreaPointerId.Value);
        bool recentDetailActive = CurrentTool == InkTool.RecentDetail && !eraserActive;
        // Tools other than Pen, Eraser and RecentDetail show no sized indicator, so they are left
        // untouched.
        if (CurrentTool != InkTool.Pen
            && !eraserActive
            && !recentDetailActive)
            return;

        // The eraser indicator is white. Otherwise the colour is built from the settings' alpha
        // and RGB bytes.
        var surfaceColor = eraserActive
            ? Colors.White
            : Color.FromArgb(
                DrawingSettings.AlphaByte,
                DrawingSettings.ColorR,
                DrawingSettings.ColorG,
                DrawingSettings.ColorB);
        _toolAreaOverlay.RefreshAppearance(
            GetToolAreaRadius(eraserActive, recentDetailActive),
            surfaceColor,
            eraserActive
                ? ToolAreaIndicatorKind.Eraser
                : recentDetailActive
                    ? ToolAreaIndicatorKind.RecentDetail
                    : ToolAreaIndicatorKind.Drawing);
        // The indicator is republished only when the overlay still knows the pointer's position.
        if (_toolAreaOverlay.TryGetPosition(_toolAreaPointerId.Value, out Point position))
            PublishToolAreaIndicator(
                _toolAreaPointerId.Value,
                position,
                eraserActive,
                recentDetailActive);
        InvalidateVisual();
    }

    /// <summary>
    /// Wires the canvas to a shared <see cref="FrameSourceService"/> so incoming
    /// frames repaint the canvas as they arrive.
    /// </summary>
    public void SetFrameSourceService(FrameSourceService frameSourceService)
    {
        // The callback fields are swapped on the UI thread only.
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(frameSourceService);
        if (ReferenceEquals(_frameSourceService, frameSourceService))
            return;

        // The old service's callback is cleared only if it still holds this canvas's delegate, so
        // a callback installed by other code is left alone.
        if (ReferenceEquals(_frameSourceService?.OnFrameReceived, _mediaFrameReceived)
            && _frameSourceService is not null)
        {
            _frameSourceService.OnFrameReceived = null;
        }

        // Each wiring captures its own generation. If service A is wired as generation 1 and
        // service B as generation 2, a late callback from A's closure compares 1 to 2 and does
        // nothing.
        int generation = Interlocked.Increment(ref _frameSourceGeneration);
        _frameSourceService = frameSourceService;
        _mediaFrameReceived = () =>
        {
            if (generation == Volatile.Read(ref _frameSourceGeneration))
                RequestMediaFrameInvalidation();
        };
        frameSourceService.OnFrameReceived = _mediaFrameReceived;
    }

    // Posted directly (not InvalidateVisual() off-UI). Called from the frame
    // source's background callback; at most one invalidation is queued at a time.
    internal bool RequestMediaFrameInvalidation()
    {
        // The call is refused while detached, while media frames are presented independently, or
        // while an invalidation is already queued. CompareExchange sets the flag from 0 to 1, so
        // only the first frame of a burst posts.
        if (!_acceptMediaFrameNotifications
            || UsesIndependentMediaPresentation()
            || Interlocked.CompareExchange(ref _mediaFrameInvalidationQueued, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            Dispatcher.UIThread.Post(_invalidateMediaFrame, DispatcherPriority.Render);
            return true;
        }
        catch
        {
            // If posting throws, the flag is reset so later frames can queue again, and the
            // exception is rethrown.
            Interlocked.Exchange(ref _mediaFrameInvalidationQueued, 0);
            throw;
        }
    }

    private bool UsesIndependentMediaPresentation()
    {
        // Both the Windows-only flag set in Render and an active GPU preview on the cached
        // compositor are required.
        return _mediaFramesPresentedIndependently
            && _cachedCompositor?.HasGpuPreview == true;
    }

    private void InvalidateMediaFrame()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The flag is cleared before invalidating, so frames arriving during this render can queue
        // the next pass. Both conditions are checked again because they may have changed since the
        // post.
        Interlocked.Exchange(ref _mediaFrameInvalidationQueued, 0);
        if (_acceptMediaFrameNotifications && !UsesIndependentMediaPresentation())
            InvalidateVisual();
    }

    /// <summary>
    /// Background brush drawn behind elements.
    /// </summary>
    public IBrush? BackgroundBrush
    {
        get => _backgroundBrush;
        // The setter repaints even when the same brush is assigned.
        set { _backgroundBrush = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Starts batch mode. Call <see cref="EndBatchAdd"/> after bulk operations
    /// to run a single layout pass.
    /// </summary>
    public void BeginBatchAdd() => _batchAdding = true;

    /// <summary>
    /// Ends batch mode and forces a single measure/arrange invalidation.
    /// Call after adding multiple elements via direct scene manipulation.
    /// </summary>
    public void EndBatchAdd()
    {
        // Invalidates measure, arrange and visual once for the whole batch.
        _batchAdding = false;
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Re-attaching after DetachDomainBindings rebuilds the disposed provider factory and draw
        // operation, resubscribes to scene and project events, resyncs providers and recreates the
        // tool. Resetting _lastGpuPreviewActive forces Render to reapply the CPU pixel demand.
        if (_domainBindingsDetached)
        {
            _providerFactory = new();
            _sceneDrawOp = new();
            _lastGpuPreviewActive = null;
            _domainBindingsDetached = false;
            if (_scene is not null)
                _scene.ElementsChanged += OnSceneElementsChanged;
            if (_project is not null)
                _project.PinnedElementsChanged += OnPinnedElementsChanged;
            SyncProviders();
            SyncPinnedProviders();
            _changeNotifier.SetScene(_scene);
            _currentTool = SceneToolRegistry.Create(_currentToolType, this);
            _currentTool.OnActivated();
            InvalidateMeasure();
            InvalidateVisual();
        }
        // These calls run on every attach, not only after a detach.
        OnPlaybackControllerChanged();
        SubscribeAnimationInspector();
        if (_scenePreview is not null)
        {
            // Removing before adding stops repeated attaches from stacking duplicate handlers.
            _scenePreview.PortablePreviewReadinessChanged -=
                OnPortablePreviewReadinessChanged;
            _scenePreview.PortablePreviewReadinessChanged +=
                OnPortablePreviewReadinessChanged;
        }

        base.OnAttachedToVisualTree(e);

        // Wire notes overlay now that we are in the visual tree and can access TopLevel.
        _speakerGuideOverlay.Attach();

        // Subscribe to root-level keyboard events so text/key input works
        // even if the canvas lost logical keyboard focus.
        _topLevel = TopLevel.GetTopLevel(this);
        if (_topLevel is not null)
        {
            // handledEventsToo with tunnel routing lets the canvas see key and text input even
            // after other controls have handled it.
            _topLevel.AddHandler(InputElement.KeyDownEvent, TunnelKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
            _topLevel.AddHandler(InputElement.KeyUpEvent, TunnelKeyUp, RoutingStrategies.Tunnel, handledEventsToo: true);
            _topLevel.AddHandler(InputElement.TextInputEvent, TunnelTextInput, RoutingStrategies.Tunnel, handledEventsToo: true);

            // Only window-based top levels expose Deactivated.
            if (_topLevel is WindowBase windowBase)
            {
                _windowBase = windowBase;
                _windowBase.Deactivated += OnTopLevelDeactivated;
            }

            AttachPhysicalPointerContactSource();
        }
        // Media frame notifications are enabled last, once all wiring is in place.
        _acceptMediaFrameNotifications = true;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Transient UI and any interaction, including text editing, are cancelled before the input
        // sources and top-level handlers are unwired.
        _radialDrawingMenuOverlay.Hide(animate: false);
        CancelInteraction(cancelTextEdit: true);

        WireInteractionGate(null);

        DetachPhysicalPointerContactSource();

        if (_topLevel is not null)
        {
            _topLevel.RemoveHandler(InputElement.KeyDownEvent, TunnelKeyDown);
            _topLevel.RemoveHandler(InputElement.KeyUpEvent, TunnelKeyUp);
            _topLevel.RemoveHandler(InputElement.TextInputEvent, TunnelTextInput);
            _topLevel = null;
        }
        if (_windowBase is not null)
        {
            _windowBase.Deactivated -= OnTopLevelDeactivated;
            _windowBase = null;
        }
        ClearInteractiveKeyboardRouting();

        _speakerGuideOverlay.ReleaseResources();
        // Detaching the domain bindings also disables media frame notifications and disposes
        // providers and draw resources.
        DetachDomainBindings();
        if (_scenePreview is not null)
        {
            _scenePreview.PortablePreviewReadinessChanged -=
                OnPortablePreviewReadinessChanged;
        }
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        CancelInteractionAtFocusBoundary();
        base.OnLostFocus(e);
    }

    internal void CancelInteractionAtFocusBoundary()
    {
        // While a physical contact is active, only keyboard routing is released.
        if (HasActivePhysicalSceneContact())
        {
            // An active physical contact survives focus changes; only the
            // keyboard routing is released here.
            ClearInteractiveKeyboardRouting();
            return;
        }

        // Pending gestures, input leases, or rejected or owned pointers need a full cancel marked
        // as focus loss. Without any of these, the tool is just deactivated.
        if (HasActiveGesture ||
            CurrentToolOwnsExternalInputLease ||
            _rejectedPointerIds.Count > 0 ||
            _ownedPointers.Count > 0)
        {
            CancelInteraction(false, false, fromFocusLoss: true);
            return;
        }

        _currentTool?.OnDeactivated();
        ClearInteractiveKeyboardRouting();
    }

    private bool HasActivePhysicalSceneContact() => _physicalPointerSources.Count > 0;

    internal void DetachDomainBindings()
    {
        // These two flags are cleared on every call, including repeated ones, so media
        // invalidation stops even when bindings are already detached.
        _acceptMediaFrameNotifications = false;
        _mediaFramesPresentedIndependently = false;
        // The guard makes the teardown below run once per attach.
        if (_domainBindingsDetached)
            return;
        _domainBindingsDetached = true;
        _textScrollbars.Dispose();
        // SubscribeAnimationInspector and OnPlaybackControllerChanged are called after the
        // detached flag is set, matching the calls made in OnAttachedToVisualTree.
        SubscribeAnimationInspector();
        CancelPendingPortablePreview();
        _transitionTimer?.Stop();
        _transitionTimer = null;
        OnPlaybackControllerChanged();
        _changeNotifier.SetScene(null);
        SetActiveBrowser(null);
        SetActiveMedia(null);
        if (_scene is not null)
            _scene.ElementsChanged -= OnSceneElementsChanged;
        if (_project is not null)
            _project.PinnedElementsChanged -= OnPinnedElementsChanged;
        foreach (var element in _subscribedElements)
            element.ElementChanged -= OnElementPropertyChanged;
        _subscribedElements.Clear();
        // The finally block makes sure the draw operation's resources are released even if
        // disposing the provider factory throws.
        try
        {
            _providerFactory.Dispose();
        }
        finally
        {
            _sceneDrawOp.DisposeAll();
        }
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        if (_scene is not null)
        {
            var s = _scene.Metadata.Size;
            // The available size is ignored. A scene with both dimensions positive sets the size;
            // anything else, for example 0×720, falls back to 1920×1080.
            if (s.Width > 0 && s.Height > 0)
                return new Avalonia.Size(s.Width, s.Height);
        }
        return new Avalonia.Size(1920, 1080);
    }

    public override void Render(DrawingContext context)
    {
        if (_domainBindingsDetached)
            return;

        // Solid background color — drawn inside SceneDrawOperation (below elements)
        var bgSkia = SkiaSharp.SKColors.Transparent;
        // Only solid brushes become a Skia colour; any other brush leaves the background
        // transparent.
        if (_backgroundBrush is ISolidColorBrush bgSolid)
        {
            var bgCol = bgSolid.Color;
            bgSkia = new SkiaSharp.SKColor(bgCol.R, bgCol.G, bgCol.B, bgCol.A);
        }

        // The playback controller takes priority. Without one, the canvas uses AnimationTimeSource
        // with the Stopped phase, and time zero when there is no clock either.
        var animationClock = PlaybackController?.Clock ?? AnimationTimeSource;
        var animationPhase = PlaybackController?.Phase ?? AnimationPhase.Stopped;
        var animationContext = PlaybackController?.BuildRenderContext()
            ?? new SceneItemRenderContext(
                animationClock?.CurrentTime ?? TimeSpan.Zero,
                AnimationStore,
                animationPhase);
        QueuePortablePreview(animationContext);

        var gpuCompositor = GetCompositor();
        bool compositorGpuActive = gpuCompositor?.HasGpuPreview == true;
        // The GPU path counts as active when the compositor has a GPU preview or the portable
        // preview is ready. The CPU pixel demand is reapplied only when this differs from
        // _lastGpuPreviewActive.
        bool gpuActive = compositorGpuActive
            || _scenePreview?.IsPortablePreviewReady == true;
        if (_lastGpuPreviewActive != gpuActive)
            ApplyPreviewCpuPixelDemand(gpuActive);

        // While a callout is being edited, the text box foreground is made transparent so its own
        // text is not drawn.
        if (_editingTextBox is not null
            && _editingCalloutForeground is not null
            && !ReferenceEquals(_editingTextBox.Foreground, Brushes.Transparent))
        {
            _editingTextBox.Foreground = Brushes.Transparent;
        }

        // With the GPU path active, the draw operation renders overlays only. All per-frame
        // properties are set before PrepareFrame.
        _sceneDrawOp.OverlayOnlyMode = gpuActive;
        _sceneDrawOp.EditingElement = _editingElement;
        _sceneDrawOp.EditingCalloutAnchor = GeometricCalloutAnchor.TopCenter;
        _sceneDrawOp.AnimationTimeSource = animationClock;
        _sceneDrawOp.AnimationStore = AnimationStore;
        _sceneDrawOp.AnimationPhase = animationPhase;
        _sceneDrawOp.AnimationContext = animationContext;
        _sceneDrawOp.PrepareFrame(Elements, _providerFactory, Bounds.Size, bgSkia, PinnedElements);

        context.Custom(_sceneDrawOp);

        // Independent media presentation needs Windows, an active compositor GPU preview and no
        // configured portable preview. RequestMediaFrameInvalidation reads this flag and stops
        // posting repaints while it is set.
        _mediaFramesPresentedIndependently =
            OperatingSystem.IsWindows()
            && compositorGpuActive
            && _scenePreview?.IsPortablePreviewConfigured != true;
        // The last argument is true while the transition timer runs or the compositor scene has an
        // active transition.
        _textScrollbars.Render(
            context,
            Bounds.Size,
            Elements,
            PinnedElements,
            _editingElement,
            animationContext,
            _transitionTimer is not null
                || GetCompositor()?.Scene.ActiveTransition is not null);
        // Overlays are drawn last, above the scene and the scrollbars.
        _overlays.Render(context, Bounds.Size);
    }
}
