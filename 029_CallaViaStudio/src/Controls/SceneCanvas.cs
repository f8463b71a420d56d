/*
 * Handles animation trigger picking and trigger taps on the canvas, publishes the portable scene
 * preview, and exposes the grid and speaker-guide overlay settings. On a press,
 * TryBeginAnimationPick claims the pointer whenever the animation inspector is picking a trigger
 * target for this scene. Otherwise TryBeginAnimationTrigger claims a Select-tool press on an
 * element that starts an interactive animation. Either path stores one AnimationPointerCandidate
 * and captures the pointer; moves cancel it once it leaves the tap area, and on release
 * TakeAnimationPointer and CompleteAnimationPointer either pick the target or trigger playback.
 * Portable preview requests are merged into one Render-priority dispatcher post and are blocked
 * while a suspension count is positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Managers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.StreamDeck;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
    /// <summary>
    /// Inspector whose PropertyChanged handler is currently attached. It can differ from
    /// _animationInspector, because it is forced to null while domain bindings are detached.
    /// </summary>
    private AnimationInspectorViewModel? _subscribedAnimationInspector;
    /// <summary>
    /// At most one pending press that may become a tap. A second press while it is pending cancels
    /// it.
    /// </summary>
    private SceneCanvas.AnimationPointerCandidate? _animationPointer;
    /// <summary>
    /// Last hover point and audience seen while picking a trigger target, kept so
    /// RefreshAnimationPickerHover can repeat the hit test without a new pointer event.
    /// </summary>
    private (Point Point, SceneRenderAudience Audience)? _animationPickerHover;
    private Scene? _scene;
    private long _dataVersion;
    private readonly HashSet<SceneElement> _subscribedElements;
    private bool _domainBindingsDetached;
    private volatile bool _acceptMediaFrameNotifications;
    private volatile bool _mediaFramesPresentedIndependently;
    private int _mediaFrameInvalidationQueued;
    private int _frameSourceGeneration;
    private readonly Action _invalidateMediaFrame;
    private FrameSourceService? _frameSourceService;
    private Action? _mediaFrameReceived;
    internal ElementProviderFactory? _providerFactory;
    private bool? _lastGpuPreviewActive;
    private readonly OverlayManager _overlays;
    private readonly TextScrollbarOverlay _textScrollbars;
    internal readonly SceneSelectionManager _selection;
    private readonly SceneChangeNotifier _changeNotifier;
    internal readonly SceneResizeHandler _resizeHandler;
    private SceneDrawOperation? _sceneDrawOp;
    private ScenePreviewControl? _scenePreview;
    /// <summary>
    /// Nesting count: SuspendPortablePreviewAsync increments it and ResumePortablePreview
    /// decrements it. Any positive value blocks queuing and publication.
    /// </summary>
    private int _portablePreviewSuspensionCount;
    private readonly Action _publishPendingPortablePreview;
    /// <summary>
    /// Render context for the next publication; a later QueuePortablePreview call overwrites an
    /// earlier one that has not been published yet.
    /// </summary>
    private SceneItemRenderContext _pendingPortableRenderContext;
    /// <summary>
    /// True while a PublishPendingPortablePreview post is in flight, so repeated queue calls add no
    /// further posts.
    /// </summary>
    private bool _portablePreviewPublicationQueued;
    /// <summary>
    /// Compositor resolved lazily by GetCompositor. It is volatile because it is read through a
    /// field that may be touched off the UI thread.
    /// </summary>
    private volatile SceneCompositorService? _cachedCompositor;
    private readonly GridOverlay _gridOverlay;
    private readonly SpeakerGuideOverlay _speakerGuideOverlay;
    private readonly SwipeFeedbackOverlay _swipeFeedbackOverlay;
    private readonly TouchContactOverlay _touchContactOverlay;
    private readonly ToolAreaOverlay _toolAreaOverlay;
    private int? _toolAreaPointerId;
    private readonly RadialDrawingMenuOverlay _radialDrawingMenuOverlay;
    private IStudioCommandDispatcher? _radialMenuDispatcher;
    private readonly ElementControlsOverlay _elementControlsOverlay;
    private readonly SelectionOverlay _selectionOverlay;
    private readonly TransformOverlay _transformOverlay;
    private readonly CurveControlOverlay _curveControlOverlay;
    private bool _speakerGuideVisible;
    private bool _speakerGuideHideInFullscreen;
    private bool _isFullscreenPresentation;
    private bool _enableSelectionPinchGesture;
    private bool _enableTwoFingerRotationGesture;
    private bool _enableTwoFingerSwipeNavigation;
    private Func<GestureNavigationResult, bool>? _swipeNavigationAvailability;
    private bool _hasAcceptedSwipeHint;
    private IToolState? _currentTool;
    private InkTool _currentToolType;
    private readonly VectorEraserToolState _physicalEraserTool;
    private readonly HashSet<int> _physicalEraserPointerIds;
    private AnimationPlaybackController? _subscribedPlayback;
    private Canvas? _editingAdorner;
    private Uri? _editingFontCollectionKey;
    private TextPresenter? _editingTextPresenter;
    private double _editingAscent;
    private TextBox? _editingTextBox;
    private SceneElement? _editingElement;
    private GeometricCalloutAnchor _editingCalloutAnchor;
    private ISceneOperationScope? _editingOperation;
    private RichTextEditingCoordinator? _textEditingCoordinator;
    private RichTextDraftSession? _editingDraft;
    private IBrush? _editingCalloutForeground;
    private string? _editingOriginalText;
    private bool _stoppingEdit;
    internal readonly Dictionary<int, SceneElement> _activeStrokes;
    private readonly Dictionary<int, IElementCreationScope> _activeStrokeCreations;
    private readonly MultiTouchState _multiTouch;
    private readonly HashSet<int> _rejectedPointerIds;
    private readonly Dictionary<int, IPointer> _ownedPointers;
    private readonly Dictionary<int, ScenePointerSource> _physicalPointerSources;
    private readonly Dictionary<int, Point> _physicalPointerScreenPositions;
    private ICalibrationTransform? _calibrationTransform;
    private SceneInteractionGate? _interactionGate;
    private IPointerSourceTracker? _pointerSourceTracker;
    private bool _isPhysicalPointerContactAttached;
    private bool _isStudioInputRoutingEnabled;
    private bool _isBoardInputRoutingEnabled;
    private bool? _lastPublishedInteractionState;
    private bool _isCancellingInteraction;
    private readonly GestureArbiter _gestureArbiter;
    private const double MinimumRadialMenuHoldDeadZone = 88d;
    private readonly FourFingerHoldGesture _fourFingerHoldGesture;
    private readonly DispatcherTimer _fourFingerHoldTimer;
    private readonly HashSet<int> _radialMenuActivationPointers;
    private bool _fourFingerMenuCandidateClaimed;
    private bool _physicalBoardGestureInputObserved;
    private SelectionPinchSession _selectionPinchSession;
    private bool _gestureSideEffectsCompleted;
    private double _lastPinchScale;
    private ISceneOperationScopes? _operationScopes;
    private IUndoableSceneOperations? _undoableOps;
    private AnimationInspectorViewModel? _animationInspector;
    private ISceneOperationScope? _wheelScaleScope;
    private System.Timers.Timer? _wheelScaleIdleTimer;
    private const int WheelScaleIdleMs = 500;
    private ProjectionManager? _projectionInteraction;
    private readonly Dictionary<PointerContactKey, (float Scale, float Offset)> _projectionInputMappings;
    internal bool _isDragging;
    internal Point _dragStartPoint;
    internal Rect? _selectionRect;
    internal Point? _selectionStartPoint;
    private bool _batchAdding;
    private IBrush? _backgroundBrush;
    private CallaVia.Studio.Domain.Project.Project? _project;
    private DispatcherTimer? _transitionTimer;
    private TopLevel? _topLevel;
    private WindowBase? _windowBase;
    private Func<Key, KeyModifiers, bool>? _applicationShortcutMatcher;
    private readonly Dictionary<Key, InteractiveKeyRoute> _interactiveKeyOwners;
    private InteractiveKeyRoute _pendingTextRoute;
    private bool _creatingTextEditor;
    private bool _richAppearanceQueued;
    private bool _richFontDirty;
    private int _richViewGeneration;
    private SceneCompositorService? _textPreviewCompositor;

    /// <summary>
    /// Resolves the inspector to follow and does nothing if it is already the subscribed one. When
    /// switching, it unhooks the old inspector, ends a pick the old one was running for this scene,
    /// and clears any pending candidate and hover before hooking the new one.
    /// </summary>
    private void SubscribeAnimationInspector()
    {
        AnimationInspectorViewModel? inspector =
            _domainBindingsDetached ? null : _animationInspector;
        if (ReferenceEquals(_subscribedAnimationInspector, inspector)) return;
        AnimationInspectorViewModel? old = _subscribedAnimationInspector;
        if (old is not null)
        {
            old.PropertyChanged -= OnAnimationInspectorChanged;
            // Cancel the old inspector's pick so it is not left waiting for a target from a canvas
            // that no longer listens to it.
            if (old.IsPickingTriggerTargetFor(_scene))
                old.CancelTriggerTargetPick();
        }
        // Clearing here stops a candidate created for the old picker from completing against the
        // new one.
        ClearAnimationPointer();
        _subscribedAnimationInspector = inspector;
        if (inspector is not null)
            inspector.PropertyChanged += OnAnimationInspectorChanged;
    }

    /// <summary>
    /// Reacts only when pick mode toggles. All other inspector property changes are ignored.
    /// </summary>
    private void OnAnimationInspectorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AnimationInspectorViewModel.IsPickingTriggerTarget)) return;
        // A hidden or detached canvas leaves cursor, focus and text editing alone.
        if (!IsEffectivelyVisible || _domainBindingsDetached) return;
        // The mode flip abandons any running gesture and clears the old target highlight before
        // the cursor is set for the new mode.
        CancelInteraction();
        _selectionOverlay.SetTriggerTarget(null, 0f);
        // When entering pick mode for this scene, the text edit is discarded and the canvas takes
        // focus so the crosshair pick gets the next presses. When leaving it, the default cursor
        // comes back.
        if (_animationInspector?.IsPickingTriggerTargetFor(_scene) == true)
        {
            StopTextEditing(discard: true);
            Focus();
            SetInteractionCursor(StandardCursorType.Cross);
        }
        else SetInteractionCursor(null);
        InvalidateVisual();
    }

    /// <summary>
    /// Returns true for every press while this scene is in pick mode, so the normal tools never see
    /// such a press. The press either starts a candidate, cancels an existing one, or is rejected
    /// until release.
    /// </summary>
    private bool TryBeginAnimationPick(
        PointerPressedEventArgs e,
        ScenePointerSource source,
        Point position)
    {
        if (_animationInspector?.IsPickingTriggerTargetFor(_scene) != true) return false;
        SceneRenderAudience audience = AnimationInputAudience(e.Pointer, source);
        // A second contact during a pending pick cancels the first and is itself rejected, so a
        // multi-finger touch can never pick a target.
        if (_animationPointer is not null)
        {
            _animationPointer.Cancelled = true;
            RejectOwnedPointerUntilRelease(e.Pointer);
        }
        else if (_rejectedPointerIds.Count == 0 && IsAnimationPrimaryPress(e) &&
                 HitAnimationElement(position, audience, out _, out _) is { } element &&
                 Elements.Contains(element))
        {
            BeginAnimationPointer(e, element, audience, _animationInspector);
        }
        else
        {
            RejectOwnedPointerUntilRelease(e.Pointer);
        }
        e.Handled = true;
        // Marks the canvas as interacting even when the press was only rejected, because the press
        // was consumed.
        PublishInteractionState(true);
        return true;
    }

    /// <summary>
    /// Claims a Select-tool primary press only when animations are enabled and the element under it
    /// is a key in the schedule's InteractiveBySource map. In every other case it returns false so
    /// normal selection handles the press.
    /// </summary>
    private bool TryBeginAnimationTrigger(
        PointerPressedEventArgs e,
        ScenePointerSource source,
        Point position)
    {
        if (_currentToolType != InkTool.Select || !IsAnimationPrimaryPress(e) ||
            PlaybackController is not { AnimationsEnabled: true } || _scene is null)
        {
            return false;
        }
        SceneRenderAudience audience = AnimationInputAudience(e.Pointer, source);
        if (HitAnimationElement(position, audience, out _, out _) is not { } element ||
            !_scene.AnimationStore.Schedule.InteractiveBySource.ContainsKey(element.Id))
        {
            return false;
        }
        // The current tool is deactivated before this press is turned into a trigger candidate.
        _currentTool?.OnDeactivated();
        BeginAnimationPointer(e, element, audience, picker: null);
        e.Handled = true;
        PublishInteractionState(true);
        return true;
    }

    /// <summary>
    /// Pointers from board-role sources or registered physical pointers hit-test what the Program
    /// audience sees; all others use the Operator view. For example, a mouse on the studio canvas
    /// gives Operator, and any id in _physicalPointerSources gives Program.
    /// </summary>
    private SceneRenderAudience AnimationInputAudience(
        IPointer pointer,
        ScenePointerSource source) =>
        source.Role != SceneInputDeviceRole.Board &&
        !_physicalPointerSources.ContainsKey(pointer.Id)
            ? SceneRenderAudience.Operator
            : SceneRenderAudience.Program;

    /// <summary>
    /// Only a left-button press with no right or middle button counts. Eraser tips, inverted pens
    /// and pointers registered as physical erasers are excluded.
    /// </summary>
    private bool IsAnimationPrimaryPress(PointerPressedEventArgs e)
    {
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        return properties.IsLeftButtonPressed && !properties.IsRightButtonPressed &&
            !properties.IsMiddleButtonPressed && !properties.IsEraser &&
            !properties.IsInverted &&
            !_physicalEraserPointerIds.Contains(e.Pointer.Id);
    }

    private void BeginAnimationPointer(
        PointerPressedEventArgs e,
        SceneElement element,
        SceneRenderAudience audience,
        AnimationInspectorViewModel? picker)
    {
        // Tap size from platform settings is multiplied by RenderScaling so it can be compared
        // with screen-space positions. For example, 10x10 at 1.5 scaling gives 15x15. With no
        // platform settings the size is zero, so any movement cancels the tap.
        Size tap = this.GetPlatformSettings()?.GetTapSize(e.Pointer.Type) ?? default;
        double scaling = _topLevel?.RenderScaling ?? 1;
        _animationPointer = new AnimationPointerCandidate(
            e.Pointer,
            _scene!,
            element,
            GetPointerScreenPosition(e),
            new Size(tap.Width * scaling, tap.Height * scaling),
            audience,
            picker,
            PlaybackController);
        // Capture keeps the move and release events of this pointer on the canvas even if it
        // leaves the control.
        e.Pointer.Capture(this);
    }

    /// <summary>
    /// Has two roles. For the candidate's own pointer, it updates tap tolerance, multi-touch
    /// tracking and the touch indicator. For other pointers in pick mode, it updates the hover
    /// highlight. It returns false otherwise so normal move handling runs.
    /// </summary>
    private bool HandleAnimationPointerMove(PointerEventArgs e, Point position)
    {
        if (_animationPointer is { } candidate && ReferenceEquals(candidate.Pointer, e.Pointer))
        {
            UpdateAnimationTap(candidate, e);
            if (TryGetPointerSource(e.Pointer, out ScenePointerSource source))
                _multiTouch.PointerMove(source.Contact, position);
            UpdateTouchIndicator(e.Pointer.Id, position);
            e.Handled = true;
            return true;
        }
        if (_animationInspector?.IsPickingTriggerTargetFor(_scene) != true) return false;
        // A pointer with no known source is hit-tested as the Operator audience.
        SceneRenderAudience audience = TryGetPointerSource(e.Pointer, out ScenePointerSource inputSource)
            ? AnimationInputAudience(e.Pointer, inputSource)
            : SceneRenderAudience.Operator;
        SceneElement? element = HitAnimationElement(position, audience, out Rect2D bounds,
            out float rotation);
        _animationPickerHover = (position, audience);
        _selectionOverlay.SetTriggerTarget(element is null ? null : bounds, rotation);
        SetInteractionCursor(e.Pointer, StandardCursorType.Cross);
        e.Handled = true;
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Cancels the candidate once the displacement from the press point exceeds the tap size on
    /// either axis. Cancellation is one-way, so moving back does not restore it. For example, with
    /// a 15x15 tap area a move of (16, 2) cancels.
    /// </summary>
    private void UpdateAnimationTap(
        SceneCanvas.AnimationPointerCandidate candidate,
        PointerEventArgs e)
    {
        Vector delta = GetPointerScreenPosition(e) - candidate.ScreenPosition;
        if (Math.Abs(delta.X) > candidate.TapSize.Width ||
            Math.Abs(delta.Y) > candidate.TapSize.Height)
        {
            candidate.Cancelled = true;
        }
    }

    /// <summary>
    /// Callers must ensure a candidate exists. State is cleared before validation, so the candidate
    /// is consumed in every case. It is returned only if it was not cancelled, the scene is
    /// unchanged, and the element hit at the release point is the one pressed: a press on A
    /// released over B yields null.
    /// </summary>
    private SceneCanvas.AnimationPointerCandidate? TakeAnimationPointer(
        PointerEventArgs e,
        Point position)
    {
        AnimationPointerCandidate candidate = _animationPointer!;
        UpdateAnimationTap(candidate, e);
        ClearAnimationPointer();
        return !candidate.Cancelled && ReferenceEquals(candidate.Scene, _scene) &&
            HitAnimationElement(position, candidate.Audience, out _, out _) ==
                candidate.Element
            ? candidate
            : null;
    }

    /// <summary>
    /// Checks the scene and element membership again, because the element may have been removed
    /// between release and completion. A pick is applied only if that picker is still the current
    /// inspector and its TriggerPickVersion still matches the candidate, so a tap from an earlier
    /// pick session is dropped. A trigger fires only on the same playback controller.
    /// </summary>
    private void CompleteAnimationPointer(SceneCanvas.AnimationPointerCandidate candidate)
    {
        if (!ReferenceEquals(candidate.Scene, _scene) || !Elements.Contains(candidate.Element)) return;
        if (candidate.Picker is { } picker)
        {
            if (ReferenceEquals(picker, _animationInspector) &&
                picker.TriggerPickVersion == candidate.PickVersion)
                picker.TryPickTriggerTarget(candidate.Element);
            return;
        }
        if (ReferenceEquals(candidate.Playback, PlaybackController))
            PlaybackController?.TryTriggerElement(candidate.Element.Id);
    }

    /// <summary>
    /// Resets the candidate, the hover and the target highlight together, then redraws.
    /// </summary>
    private void ClearAnimationPointer()
    {
        _animationPointer = null;
        _animationPickerHover = null;
        _selectionOverlay.SetTriggerTarget(null, 0f);
        InvalidateVisual();
    }

    /// <summary>
    /// Repeats the hover hit test at the stored point and audience, so the highlight matches the
    /// current scene without a pointer move. It does nothing when no hover is stored or pick mode
    /// is off.
    /// </summary>
    private void RefreshAnimationPickerHover()
    {
        if (_animationPickerHover is not { } hover ||
            _animationInspector?.IsPickingTriggerTargetFor(_scene) != true) return;
        SceneElement? element = HitAnimationElement(hover.Point, hover.Audience,
            out Rect2D bounds, out float rotation);
        _selectionOverlay.SetTriggerTarget(element is null ? null : bounds, rotation);
    }

    /// <summary>
    /// Returns null, with default bounds and zero rotation, for points outside the control.
    /// Otherwise it delegates to HitDisplayedElement and reports the pose bounds and rotation of
    /// the hit.
    /// </summary>
    internal SceneElement? HitAnimationElement(
        Point position,
        SceneRenderAudience audience,
        out Rect2D hitBounds,
        out float hitRotation)
    {
        hitBounds = default;
        hitRotation = 0;
        DisplayedElementPose hitPose;
        Rect sceneBounds = Bounds;
        // Bounds is in parent coordinates, so it is rebuilt at the origin to match local pointer
        // positions. For example, Bounds (100,50,800,600) becomes (0,0,800,600), and the point
        // (850,10) is rejected.
        sceneBounds = new Rect(sceneBounds.Size);
        if (!sceneBounds.Contains(position))
        {
            return null;
        }
        SceneElement? element = HitDisplayedElement(position, audience,
            out hitPose);
        hitBounds = hitPose.Bounds;
        hitRotation = hitPose.Rotation;
        return element;
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    /// <summary>
    /// Resolves the compositor from application services on first use and caches it. While the
    /// service is unavailable the field stays null, so each call tries again.
    /// </summary>
    private SceneCompositorService? GetCompositor() =>
        _cachedCompositor ??= App.Services?.GetService<SceneCompositorService>();

    /// <summary>
    /// UI thread only. Replacing the preview drops any pending publication and moves the readiness
    /// subscription to the new control.
    /// </summary>
    internal void SetScenePreviewControl(ScenePreviewControl? preview)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (ReferenceEquals(_scenePreview, preview)) return;
        CancelPendingPortablePreview();
        if (_scenePreview is not null)
            _scenePreview.PortablePreviewReadinessChanged -=
                OnPortablePreviewReadinessChanged;
        _scenePreview = preview;
        if (_scenePreview is not null)
            _scenePreview.PortablePreviewReadinessChanged +=
                OnPortablePreviewReadinessChanged;
        InvalidateVisual();
    }

    /// <summary>
    /// Each call must be paired with one ResumePortablePreview. The count rises before the await,
    /// so publications queued while the detach runs are already blocked, and ConfigureAwait(true)
    /// resumes on the UI thread.
    /// </summary>
    internal async System.Threading.Tasks.Task SuspendPortablePreviewAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        _portablePreviewSuspensionCount++;
        CancelPendingPortablePreview();
        if (_scenePreview is not null)
            await _scenePreview.DetachPortableAsync().ConfigureAwait(true);
    }

    internal void ResumePortablePreview()
    {
        Dispatcher.UIThread.VerifyAccess();
        // An unpaired resume throws instead of driving the count below zero.
        if (_portablePreviewSuspensionCount <= 0)
            throw new System.InvalidOperationException(
                "Portable preview suspension is not owned.");
        _portablePreviewSuspensionCount--;
        InvalidateVisual();
    }

    /// <summary>
    /// Once the preview reports ready, the transition timer is stopped and released.
    /// </summary>
    private void OnPortablePreviewReadinessChanged(
        object? sender,
        System.EventArgs e)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_scenePreview?.IsPortablePreviewReady == true)
        {
            _transitionTimer?.Stop();
            _transitionTimer = null;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Merges requests: only the newest render context is kept and only one post is outstanding.
    /// For example, three calls before the dispatcher runs give one publication using the third
    /// context. On Windows the preview must also be configured for portable output.
    /// </summary>
    private void QueuePortablePreview(SceneItemRenderContext renderContext)
    {
        if (_domainBindingsDetached || _portablePreviewSuspensionCount > 0 ||
            _scenePreview is not { } preview ||
            (OperatingSystem.IsWindows() && !preview.IsPortablePreviewConfigured))
        {
            return;
        }
        _pendingPortableRenderContext = renderContext;
        if (_portablePreviewPublicationQueued) return;
        _portablePreviewPublicationQueued = true;
        Dispatcher.UIThread.Post(_publishPendingPortablePreview,
            DispatcherPriority.Render);
    }

    /// <summary>
    /// A post already in the dispatcher still runs, but it sees the cleared flag and returns
    /// without publishing.
    /// </summary>
    private void CancelPendingPortablePreview()
    {
        _portablePreviewPublicationQueued = false;
        _pendingPortableRenderContext = default;
    }

    /// <summary>
    /// Checks every condition again because bindings, attachment, suspension or the preview may
    /// have changed between the post and this run. It also requires the canvas to be in the visual
    /// tree.
    /// </summary>
    private void PublishPendingPortablePreview()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!_portablePreviewPublicationQueued) return;
        _portablePreviewPublicationQueued = false;
        if (_domainBindingsDetached || !this.IsAttachedToVisualTree() ||
            _portablePreviewSuspensionCount > 0 ||
            _scenePreview is not { } preview ||
            (OperatingSystem.IsWindows() && !preview.IsPortablePreviewConfigured))
        {
            return;
        }
        SceneCompositorService? compositor = GetCompositor();
        var bridge = compositor?.Bridge;
        // Without a compositor bridge, an existing portable visual is retired so the preview does
        // not keep showing old content.
        if (bridge is null)
        {
            if (preview.HasPortableSource) preview.RetirePortableVisual();
            return;
        }
        Engine.SceneGraph.RecordingScene sourceScene = compositor!.Scene;
        Engine.PortableProgramPreviewRegistration? registration =
            GetPortableProgramRegistration(sourceScene);
        Engine.Output.OutputColorPlan? outputColorPlan = null;
        // The id of the element being text-edited is passed along with the scene, the bridge and
        // the pending context.
        preview.PublishPortable(
            sourceScene,
            bridge,
            _pendingPortableRenderContext,
            _editingElement?.Id,
            registration,
            default(GeometricCalloutAnchor),
            outputColorPlan);
    }

    private Engine.PortableProgramPreviewRegistration? GetPortableProgramRegistration(
        Engine.SceneGraph.RecordingScene scene)
    {
        return null;
    }
    internal ElementControlsOverlay ElementControls => _elementControlsOverlay;
    internal int TouchIndicatorCount => _touchContactOverlay.Count;
    internal bool IsToolAreaIndicatorActive => _toolAreaOverlay.IsActive;

    /// <summary>
    /// Redraws only when the value actually changes.
    /// </summary>
    public bool IsGridVisible
    {
        get => _gridOverlay.IsActive;
        set
        {
            if (_gridOverlay.IsActive == value) return;
            _gridOverlay.IsActive = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Setting the position always redraws, even when the value is unchanged.
    /// </summary>
    public SpeakerGuidePosition SpeakerGuidePosition
    {
        get => _speakerGuideOverlay.Position;
        set
        {
            _speakerGuideOverlay.Position = value;
            InvalidateVisual();
        }
    }

    internal bool IsSpeakerGuideActive => _speakerGuideOverlay.IsActive;

    /// <summary>
    /// Converts between the domain Rect2D and an Avalonia Rect. Null clears the stored bounds.
    /// </summary>
    public Rect2D? SpeakerGuideBounds
    {
        get => _speakerGuideOverlay.NormalizedBounds is { } rect
            ? new Rect2D(rect.X, rect.Y, rect.Width, rect.Height)
            : null;
        set
        {
            _speakerGuideOverlay.NormalizedBounds = value is { } rect
                ? new Rect(rect.X, rect.Y, rect.Width, rect.Height)
                : null;
            InvalidateVisual();
        }
    }

    public ColorRgba? SpeakerGuideColor
    {
        get => _speakerGuideOverlay.Color;
        set
        {
            _speakerGuideOverlay.Color = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// This setter, the hide-in-fullscreen setter and the fullscreen setter each recompute overlay
    /// visibility.
    /// </summary>
    public bool SpeakerGuideVisible
    {
        get => _speakerGuideVisible;
        set
        {
            _speakerGuideVisible = value;
            UpdateSpeakerGuideVisibility();
        }
    }

    public bool SpeakerGuideInverted
    {
        get => _speakerGuideOverlay.IsInverted;
        set
        {
            _speakerGuideOverlay.IsInverted = value;
            InvalidateVisual();
        }
    }

    public bool SpeakerGuideHideInFullscreen
    {
        get => _speakerGuideHideInFullscreen;
        set
        {
            _speakerGuideHideInFullscreen = value;
            UpdateSpeakerGuideVisibility();
        }
    }

    public bool IsFullscreenPresentation
    {
        get => _isFullscreenPresentation;
        set
        {
            _isFullscreenPresentation = value;
            UpdateSpeakerGuideVisibility();
        }
    }

    /// <summary>
    /// The guide is active only when it is visible and not hidden by fullscreen. For example,
    /// visible with fullscreen and hide-in-fullscreen set gives inactive, and the same with
    /// fullscreen off gives active.
    /// </summary>
    private void UpdateSpeakerGuideVisibility()
    {
        _speakerGuideOverlay.IsActive = _speakerGuideVisible &&
            (!_isFullscreenPresentation || !_speakerGuideHideInFullscreen);
        InvalidateVisual();
    }
    internal bool IsSwipeFeedbackActive => _swipeFeedbackOverlay.IsActive;
}
