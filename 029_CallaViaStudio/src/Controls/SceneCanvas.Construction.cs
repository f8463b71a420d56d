using Avalonia.Threading;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Draw;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas
{
    /// <summary>
    /// Creates the canvas's helpers and overlays and wires their callbacks; the drawing settings
    /// start at their defaults until the host hands in its own.
    /// </summary>
    public SceneCanvas()
    {
        _subscribedElements = [];
        _activeStrokes = [];
        _activeStrokeCreations = [];
        _rejectedPointerIds = [];
        _ownedPointers = [];
        _physicalPointerSources = [];
        _physicalPointerScreenPositions = [];
        _physicalEraserPointerIds = [];
        _radialMenuActivationPointers = [];
        _projectionInputMappings = [];
        _interactiveKeyOwners = [];
        _invalidateMediaFrame = InvalidateMediaFrame;
        _publishPendingPortablePreview = PublishPendingPortablePreview;
        _providerFactory = new();
        _sceneDrawOp = new();

        _selection = new SceneSelectionManager();
        _selection.SelectionChanged += RenderingNotifySelection;
        _changeNotifier = new SceneChangeNotifier();
        _resizeHandler = new SceneResizeHandler();
        _textScrollbars = new TextScrollbarOverlay();
        _multiTouch = new MultiTouchState();
        _gestureArbiter = new GestureArbiter();
        _fourFingerHoldGesture = new FourFingerHoldGesture();
        _fourFingerHoldTimer = new DispatcherTimer { Interval = FourFingerHoldGesture.RecognitionDelay };
        _fourFingerHoldTimer.Tick += OnFourFingerHoldTimerTick;
        _physicalEraserTool = new VectorEraserToolState(this, RenderingEraserThickness);

        _overlays = new OverlayManager();
        _gridOverlay = new GridOverlay();
        _speakerGuideOverlay = new SpeakerGuideOverlay();
        _swipeFeedbackOverlay = new SwipeFeedbackOverlay();
        _touchContactOverlay = new TouchContactOverlay();
        _toolAreaOverlay = new ToolAreaOverlay();
        _radialDrawingMenuOverlay = new RadialDrawingMenuOverlay(
            SetTool,
            SelectRadialMenuColor,
            ApplyRadialMenuPreset,
            ChangeRadialMenuThickness,
            ExecuteRadialMenuAction,
            RenderingCurrentTool,
            RenderingColorHex,
            RenderingBrushThickness,
            () => CaptureRadialControlSnapshot().IsRecording,
            () => CaptureRadialControlSnapshot().IsRecordingChanging,
            InvalidateVisual,
            OnRadialDrawingMenuPageChanged,
            OnRadialDrawingMenuClosed,
            (_, _) => InvalidateVisual(),
            CaptureRadialControlSnapshot);
        _elementControlsOverlay = new ElementControlsOverlay(this);
        _selectionOverlay = new SelectionOverlay(_selection)
        {
            ResizeHandler = _resizeHandler,
            Changed = () => { MarkMutationOccurred(); InvalidateVisual(); },
        };
        _transformOverlay = new TransformOverlay();
        _curveControlOverlay = new CurveControlOverlay(_selection, () => RenderingScene()!, () => RenderingOperationScopes()!, InvalidateVisual);
        ICanvasOverlay[] overlays =
        [
            _gridOverlay, _speakerGuideOverlay, _swipeFeedbackOverlay, _touchContactOverlay, _toolAreaOverlay,
            _radialDrawingMenuOverlay, _elementControlsOverlay, _selectionOverlay, _transformOverlay, _curveControlOverlay,
        ];
        foreach (var overlay in overlays) _overlays.Add(overlay);

        PointerCaptureLost += OnCanvasPointerCaptureLost;
        KeyUp += OnKeyUp;
        Focusable = true;
        ClipToBounds = true;
        DrawingSettings = new DrawingSettings();
        DrawingSettings.PropertyChanged += OnDrawingSettingsPropertyChanged;
    }
}
