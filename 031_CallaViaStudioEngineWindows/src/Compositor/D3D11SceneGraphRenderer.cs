/*
 * Composites the recording scene into the shared D3D11 render target and feeds every consumer of
 * that target: program readback, NV12 conversion, projection windows, operator preview and
 * snapshots. RenderFrame resets the per-frame state and calls RenderFrameCore, which drains queued
 * evictions, runs the native model prepass and then draws either a transition frame or each
 * snapshot item through RenderItem. RenderItem sends each item to a canvas, camera, video, BGRA,
 * bitmap or generic path, all of which reuse per-item device textures while the source version and
 * owner are unchanged. Readback, conversion and presentation check _currentFrameReady. EndFrame
 * may render a separate operator preview, publishes only camera-complete frames, serves a pending
 * snapshot and retains the program frame. Most public entry points enter the shared native-model
 * graphics admission, and a captured native projection failure blocks further rendering.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Engine.Windows.Model3D;
using CallaVia.Studio.MediaPlayer.Interfaces;
using Vortice.Direct3D11;
using Color4 = Vortice.Mathematics.Color4;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Compositor: reads the scene snapshot, renders items into the D3D11 source texture cache
/// and draws them to the shared render target. Camera filters, GPU filter chains, native
/// projection output and preview snapshots all run on the compositor's D3D11 device.
/// </summary>
public sealed partial class D3D11SceneGraphRenderer : ISceneRenderer, IDisposable,
    IPreviewSnapshotService, IScenePreparationRenderer, ISceneFrameCycleRenderer
{
    /// <summary>
    /// Hands the caller the scope of the same shared graphics admission that RenderFrame, EndFrame,
    /// the readbacks, PresentProjections and Dispose enter with a using, so a caller can hold it
    /// across a whole frame cycle.
    /// </summary>
    SceneFrameCycleScope ISceneFrameCycleRenderer.BeginFrameCycle()
    {
        return NativeModel3DGraphicsAdmission.Shared.Enter();
    }

    /// <summary>
    /// Runs once per frame in RenderFrameCore, before any item is drawn, on both the current
    /// snapshot and the outgoing transition items.
    /// </summary>
    private readonly NativeModel3DScenePrepass _nativeModelPrepass = new();
    private readonly RecordingScene _scene;
    private readonly D3D11CompositorDevice _device;
    private readonly ICameraFilterCompositor _cameraFilter;
    private readonly GpuFilterChain _filterChain;
    /// <summary>
    /// Counts color-correction passes run by this renderer's own filter chain. Camera filter passes
    /// are not included.
    /// </summary>
    internal long GeneralFilterPassCount => _filterChain.ColorCorrectionPassCount;
    /// <summary>
    /// Element id hidden only while rendering for the operator-preview audience. It is compared
    /// ordinally in RenderItem, and while it is set TryReuseProjectionForOperatorPreview refuses to
    /// reuse the projection frame.
    /// </summary>
    private string? _previewEditingElementId;
    /// <summary>
    /// Volatile because the snapshot API and HasRetainedProgramFrame read it from threads other
    /// than the render thread.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Created on the first admitted device-frame camera read, and disposed and replaced whenever
    /// the GPU device binding changes.
    /// </summary>
    private CameraGpuReadRetirement? _cameraGpuReads;
    /// <summary>
    /// Binding that _cameraGpuReads was created for. RenderCamera compares it with the current
    /// device binding on each device-frame read.
    /// </summary>
    private CameraD3D11DeviceBinding _cameraGpuReadBinding;
    /// <summary>
    /// Set when any camera item in the current frame neither presented nor was rejected by the
    /// camera itself. RenderFrame turns it into _previewFrameComplete.
    /// </summary>
    private bool _cameraRenderIncomplete;
    /// <summary>
    /// Starts each frame as true and is ANDed with every camera failure's backpressure flag. It
    /// stays true only when every incomplete camera was refused for read-query capacity.
    /// </summary>
    private bool _cameraIncompleteOnlyFromBackpressure;

    /// <summary>
    /// Read from the device on every access, so a canvas geometry change on the device is seen
    /// immediately by all size-dependent math.
    /// </summary>
    private int _width => _device.Width;
    private int _height => _device.Height;

    /// <summary>True after EnsureCanvasSize positively verifies every canvas-geometry resource it disposed.</summary>
    public bool CanvasGeometryCleanupConfirmed => _device.CanvasGeometryCleanupConfirmed;

    /// <summary>
    /// Proves that the current published render target carries readable content before it
    /// becomes preview truth.
    /// </summary>
    public bool ProbeCanvasReadback()
    {
        // Short-circuits: the device probe runs only when the current frame was completed or
        // restored, so an unready frame is never reported readable.
        return _currentFrameReady && _device.ProbeCanvasReadback();
    }

    public D3D11CompositorDevice.CanvasGeometryChange PrepareCanvasGeometry(int width, int height)
    {
        // Geometry changes are delegated to the device. After disposal this throws rather than
        // touching the device.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _device.PrepareCanvasGeometry(width, height);
    }

    /// <summary>
    /// Animation context for the next render pass. An auxiliary preview renderer always
    /// renders for the operator-preview audience.
    /// </summary>
    public void SetAnimationContext(SceneItemRenderContext ctx)
        => _animationContext = _isAuxiliaryPreviewRenderer
            ? ctx.WithAudience(SceneRenderAudience.OperatorPreview)
            : ctx;

    internal void ConfigureAuxiliaryPreview()
    {
        // The role is fixed before the first frame, and a native projection renderer can never
        // become an auxiliary preview, because frame counters and cache gauges are already named
        // by role.
        if (_frameCount != 0 || _isNativeProjectionRenderer)
            throw new InvalidOperationException(
                "Auxiliary preview role must be assigned before the first frame.");
        _isAuxiliaryPreviewRenderer = true;
        // Passing NoAnimation through SetAnimationContext makes the flag set just above rewrite
        // its audience to OperatorPreview.
        SetAnimationContext(SceneItemRenderContext.NoAnimation);
    }

    /// <summary>Selects the one stable element hidden from the preview scene.</summary>
    public void SetPreviewEditingElement(string? elementId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Setting the same id again, including null twice, leaves state unchanged. A null id stops
        // hiding any element.
        if (string.Equals(_previewEditingElementId, elementId, StringComparison.Ordinal))
            return;
        _previewEditingElementId = elementId;
    }

    /// <summary>True when the current frame is complete and at least one camera pass was presented in it.</summary>
    internal bool HasCompleteCameraFrame => _currentFrameReady && _previewFrameComplete && _cameraDrawCount > 0;

    /// <summary>
    /// Backpressured camera frames replaced by the retained program frame.
    /// </summary>
    internal long HeldCameraProgramFrames { get; private set; }
    /// <summary>Frames whose camera work was incomplete when a preview publication was requested.</summary>
    internal long IncompleteCameraPreviewFrames { get; private set; }

    /// <summary>D3D11 camera-read protection state.</summary>
    internal CameraGpuReadRetirementSnapshot CameraGpuReadRetirement =>
        _cameraGpuReads?.Snapshot ?? default;

    /// <summary>
    /// With no camera retirement owner yet, a completed task is returned so callers can await
    /// unconditionally.
    /// </summary>
    internal Task CameraGpuReadRetirementCompletion =>
        _cameraGpuReads?.Retirement ?? Task.CompletedTask;

    internal void SetCameraGpuReadRetirementForTest(CameraGpuReadRetirement retirement,
        in CameraD3D11DeviceBinding binding)
    {
        // A second owner is refused so that the outstanding reads of an existing owner are never
        // orphaned.
        if (_cameraGpuReads is not null)
            throw new InvalidOperationException("The camera GPU retirement owner is already initialized.");
        _cameraGpuReads = retirement;
        _cameraGpuReadBinding = binding;
    }

    /// <summary>
    /// Starts camera read retirement and returns its completion.
    /// </summary>
    internal Task RetireCameraGpuReads()
    {
        // Disposing starts retirement. The owner reference is kept, so the returned completion is
        // that owner's Retirement task, or a completed task if none was ever created.
        _cameraGpuReads?.Dispose();
        return CameraGpuReadRetirementCompletion;
    }

    internal bool TryDrainCameraGpuReads()
    {
        // Flushes submitted reads and polls completions before taking the snapshot, so the counts
        // reflect all work the GPU has already finished.
        var retirement = _cameraGpuReads;
        retirement?.FlushSubmitted();
        retirement?.PollCompleted();
        var snapshot = retirement?.Snapshot ?? default;
        // A terminal (quarantined) state throws with the owner's failure, because the renderer
        // holding these reads must not be released.
        if (snapshot.Terminal)
            throw new InvalidOperationException(
                "Camera GPU reads are quarantined; the renderer must remain owned.",
                retirement?.TerminalFailure);
        // Drained only when nothing is pending, reserved or retained. With no owner, the default
        // snapshot is examined.
        return snapshot.Pending == 0 && snapshot.Reserved == 0 && snapshot.RetainedFrames == 0;
    }

    /// <summary>Operator previews served by copying the current projection frame.</summary>
    internal long ReusedProjectionPreviewFrames { get; private set; }

    /// <summary>
    /// The auxiliary preview records no camera timing. Native projection and program frames share
    /// _cameraTiming, and operator-preview frames of the main renderer use _operatorCameraTiming.
    /// </summary>
    private CameraProgramTimingJournal? CurrentCameraTimingJournal =>
        _isAuxiliaryPreviewRenderer ? null
        : _isNativeProjectionRenderer || _renderAudience != SceneRenderAudience.OperatorPreview
            ? _cameraTiming
            : _operatorCameraTiming;

    /// <summary>Adds a drawn camera frame's timing to the frame being rendered.</summary>
    private void AddCameraTiming(CameraGpuPathTelemetry? telemetry, in CameraFrameTiming timing,
        CameraFrameTraceIdentity identity) =>
        CurrentCameraTimingJournal?.Add(telemetry, in timing, identity);

    /// <summary>
    /// Replaced by SetAnimationContext. Within one RenderFrame it is swapped for the publication's
    /// schedule, and during the outgoing pass of a transition for the transition's own context.
    /// Both swaps are undone afterwards.
    /// </summary>
    private SceneItemRenderContext _animationContext = SceneItemRenderContext.NoAnimation;
    /// <summary>
    /// Sibling device, filter and renderer used when projections need a larger target or separate
    /// visibility. It is built and released by EnsureNativeProjectionStack.
    /// </summary>
    private D3D11SceneGraphRenderer.NativeProjectionStack? _nativeStack;
    /// <summary>
    /// Preview frame id of the program frame whose native projection render completed. Only that
    /// frame's projection can be copied into the operator preview.
    /// </summary>
    private long _projectionPreviewSourceFrameId;
    /// <summary>
    /// The first native projection retirement failure. Once set, RenderFrame, PresentProjections,
    /// stack building and Dispose rethrow it, and HasRetainedProgramFrame reports false.
    /// </summary>
    private ExceptionDispatchInfo? _nativeProjectionFailure;
    private bool _isNativeProjectionRenderer;
    private bool _isAuxiliaryPreviewRenderer;
    /// <summary>
    /// Journal for program and native-projection frames. CurrentCameraTimingJournal decides which
    /// of the two journals a frame uses.
    /// </summary>
    private CameraProgramTimingJournal? _cameraTiming;
    private CameraProgramTimingJournal? _operatorCameraTiming;
    /// <summary>
    /// Camera timing stamp of the frame just rendered. It is copied into the retained timing and
    /// attached to NV12 conversions.
    /// </summary>
    private CameraProgramTimingStamp _currentCameraTiming;
    /// <summary>
    /// Static, so preview frame ids are unique across every renderer instance, including native and
    /// auxiliary ones.
    /// </summary>
    private static long s_previewFrameId;
    /// <summary>
    /// Cleared at the start of RenderFrame and rebuilt after drawing. Snapshots and preview
    /// publication match against it.
    /// </summary>
    private PreviewFrameIdentity _currentPreviewIdentity;
    // No camera: complete by construction. A camera clears this before its pass.
    private bool _previewFrameComplete = true;
    /// <summary>
    /// Publication captured at frame start. Later reference comparisons with the scene's current
    /// publication decide content identity and whether presentation is still current.
    /// </summary>
    private SceneFrameSourcePublication? _renderedFrameSource;
    /// <summary>
    /// Set only by RenderTransitionFrame when the publication's transition is the one being drawn.
    /// A publication with a transition gets no content identity without it.
    /// </summary>
    private SceneFrameTransitionIdentity? _renderedTransitionIdentity;
    /// <summary>
    /// Context the frame was actually rendered with, published schedule included. The native
    /// projection renders with it when it copies the program frame.
    /// </summary>
    private SceneItemRenderContext _renderedAnimationContext;
    private ISceneTransition? _renderedTransition;
    private float? _renderedTransitionProgress;
    /// <summary>
    /// Set by the owning renderer only around the native renderer's RenderFrame, so the projection
    /// draws the same transition and progress as the program frame instead of live values.
    /// </summary>
    private bool _useProjectionTransitionSnapshot;
    private ISceneTransition? _projectionTransitionSnapshot;
    private float? _projectionTransitionProgress;
    /// <summary>
    /// Content identity saved with the retained program frame. It is restored when a backpressured
    /// camera frame is replaced by the retained frame.
    /// </summary>
    private SceneFrameIdentity? _retainedContentIdentity;
    /// <summary>
    /// Cameras presented in the current frame. It feeds HasCompleteCameraFrame and the preview
    /// identity.
    /// </summary>
    private int _cameraDrawCount;
    private CameraProgramTimingStamp _retainedCameraTiming;
    /// <summary>
    /// Scene and background versions read at the start of RenderFrame. Retention, presentation and
    /// projection reuse compare them with the live scene to detect changes made since.
    /// </summary>
    private long _renderedSceneVersion;
    private long _renderedBackgroundVersion;
    /// <summary>
    /// Versions the retained program frame was rendered at. The backpressure fallback in
    /// RenderFrame requires them to equal the versions just rendered.
    /// </summary>
    private long _retainedSceneVersion;
    private long _retainedBackgroundVersion;
    /// <summary>
    /// Upper bound for the native projection target on each axis. ComputeDesiredNativeSize clamps
    /// to it by default.
    /// </summary>
    private const int MaxNativeProjectionWidth = 7680;
    private const int MaxNativeProjectionHeight = 4320;

    /// <summary>
    /// True once the current frame is a legitimate scene frame authorised for
    /// presentation: every item that can paint has been drawn, or a complete retained
    /// frame of the identical scene version was restored.
    /// </summary>
    private bool _currentFrameReady;
    /// <summary>
    /// Cleared each RenderFrame and set by an explicit RetainProgramFrame or
    /// DiscardRetainedProgramFrame. When still clear, EndFrame retains program frames itself.
    /// </summary>
    private bool _retentionDecisionMade;
    /// <summary>
    /// Audience of the frame last rendered. TryReuseProjectionForOperatorPreview may switch it to
    /// OperatorPreview after a copy.
    /// </summary>
    private SceneRenderAudience _renderAudience;

    /// <summary>
    /// The renderer's own base dimensions, as given at initialisation; item bounds are
    /// expressed in this coordinate space.
    /// </summary>
    private readonly float _baseWidth;
    /// <summary>
    /// Falls back to 1080 when the constructor gets a non-positive value, so divisions by it never
    /// use zero.
    /// </summary>
    private readonly float _baseHeight;
    /// <summary>
    /// Registered lazily on the first RenderFrame, under a name chosen by the renderer's role.
    /// </summary>
    private CompositorCacheGauge? _cacheGauge;

    /// <summary>Monotonic publication of the canvas raster: the cache tag.</summary>
    private long _canvasPublication;

    /// <summary>
    /// Per camera item state kept across frames. It remembers what was uploaded and presented so
    /// unchanged textures and color math are not redone.
    /// </summary>
    private sealed class CameraItemState
    {
        /// <summary>
        /// Filter activation last presented. A different activation means newly enabled filters
        /// must be fully ready before the camera may present.
        /// </summary>
        public long PresentedActivation;
        public string? DeviceKey;
        /// <summary>
        /// _cameraFrameStamp of the last frame that drew this item from a device frame. Zero once
        /// the shared frame is revoked.
        /// </summary>
        public long LastD3D11RenderStamp;
        public bool HasD3D11DeviceFrame;
        /// <summary>
        /// Compared by reference, so a LUT is re-uploaded only when the provider hands out a new
        /// data object.
        /// </summary>
        public CubeLutData? LastUploadedLut;
        public MaskOverlayData? LastUploadedMask;

        /// <summary>
        /// NaN compares unequal to every value, so the first frame always computes and caches the
        /// color correction.
        /// </summary>
        public float LastCcBrightness = float.NaN;
        public float LastCcContrast;
        public float LastCcSaturation;
        public float LastCcGamma;
        public float LastCcHueShift;
        public float LastCcWbTemp;
        public float LastCcWbTint;
        public float LastCcRedBalance;
        public float LastCcGreenBalance;
        public float LastCcBlueBalance;
        /// <summary>
        /// Color correction coefficients computed from the ten Last* inputs. They are reused while
        /// none of those inputs changes.
        /// </summary>
        public ObsColorCorrection.Result LastCc;

        // Last accepted AI mask, reused while no newer mask is available.
        public string? LastAiMaskDeviceKey;
        /// <summary>
        /// Source frame version of the last uploaded AI mask. The mask is reused only for frames at
        /// or after this version on the same device key.
        /// </summary>
        public long LastAiMaskSourceFrameVersion;
        public bool HasLastAiMask;
        public float LastAiMaskTexSizeX;
        public float LastAiMaskTexSizeY;
        public float LastAiMaskThreshold;
        public float LastAiEdgeSharpness;
        public VideoRotation LastAiMaskRotation;
        /// <summary>
        /// Diagnostic and native status from the last GPU AI mask pass, kept for inspection.
        /// Rendering decisions do not read them.
        /// </summary>
        public GpuD3D11AiMaskDiagnostic LastGpuAiMaskDiagnostic;
        public int LastGpuAiMaskNativeStatus;
    }
    /// <summary>
    /// Keyed by scene item id. DrainPendingEvictions removes an entry when its item leaves the
    /// scene.
    /// </summary>
    private readonly Dictionary<int, CameraItemState> _cameraItemState = new();
    /// <summary>
    /// Remembers which provider object last fed an item's primary texture, and whether that
    /// provider had no frame at a given version.
    /// </summary>
    private sealed class GenericSourceState
    {
        /// <summary>
        /// Weak identity, so tracking a provider does not keep it alive. A different provider under
        /// the same item id drops the cached texture.
        /// </summary>
        public required WeakIdentity<IFrameSource> Provider;
        public bool IsUnavailable;
        /// <summary>
        /// Provider version at which the frame read failed. RenderGeneric skips retries until the
        /// provider's version changes.
        /// </summary>
        public long UnavailableVersion;
    }

    /// <summary>
    /// Used by video, static bitmap and generic sources. RenderItem empties it for items that
    /// switched to another source kind.
    /// </summary>
    private readonly Dictionary<int, GenericSourceState> _genericSourceStates = new();
    /// <summary>
    /// Weak owner identity of the BGRA provider behind each item. A different provider object
    /// invalidates the primary texture.
    /// </summary>
    private readonly Dictionary<int, WeakIdentity<IBgraGpuFrameProvider>> _bgraSourceOwners = new();
    /// <summary>
    /// -1 never equals a scene version, so the first frame, and the frame after a transition,
    /// always apply the background colour.
    /// </summary>
    private long _appliedBackgroundColorVersion = -1;
    /// <summary>
    /// One-element array reused to pass a single backdrop image to RenderD3D11LayerItems without
    /// allocating each transition frame.
    /// </summary>
    private readonly SceneItem[] _backdropItem = new SceneItem[1];

    // Per-element render cache eviction requested from any thread; drained at the top of
    // RenderFrameCore on the render thread.
    private readonly ConcurrentQueue<int> _pendingEvictions = new();

    /// <summary>GPU SVG rasterization switch ("CALLAVIA_GPU_SVG=0" disables it), per renderer instance.</summary>
    internal bool EnableGpuSvgRasterization { get; set; } = IsGpuSvgRasterizationEnabled(
        DevelopmentEnvironment.GetVariable("CALLAVIA_GPU_SVG"));

    /// <summary>
    /// Pooled Skia scratch surfaces for the CPU raster path of canvas items. They are trimmed when
    /// idle and disposed with the renderer.
    /// </summary>
    private readonly CanvasScratchSurfaces _canvasScratch = new();
    internal CanvasScratchSurfaces CanvasScratch => _canvasScratch;
    /// <summary>
    /// Thirty seconds expressed in Stopwatch ticks. Pooled resources unused for longer are released
    /// by TrimIdlePools.
    /// </summary>
    internal static readonly long PoolTrimWindow = Stopwatch.Frequency * 30;
    /// <summary>
    /// Decides when the native projection stack is built, rebuilt or released, including the retry
    /// timing after a failed build.
    /// </summary>
    private readonly NativeProjectionStackSchedule _nativeStackSchedule = new(250L, 250L, 8000L);

    /// <summary>
    /// Incremented with Interlocked once per rendered frame. It drives the every-60th-frame log,
    /// and ConfigureAuxiliaryPreview requires it to be zero.
    /// </summary>
    private long _frameCount;
    private double _lastCopyMs;
    private double _lastDrawMs;
    private double _lastReadbackMs;
    private double _lastTotalMs;
    public double LastDrawMs => _lastDrawMs;
    public double LastReadbackMs => _lastReadbackMs;
    public double LastTotalMs => _lastTotalMs;

    /// <summary>
    /// Incremented in RenderFrameCore. Camera state stamps are compared with it to find device
    /// frames no item drew this frame.
    /// </summary>
    private long _cameraFrameStamp;            // RenderFrame invocation stamp
    /// <summary>
    /// Stopwatch time before which RenderFrame skips TrimIdlePools. Each trim moves it one second
    /// ahead.
    /// </summary>
    private long _nextPoolTrim;                // Stopwatch timestamp of the next sweep
    /// <summary>
    /// Tick count of the last item-failure warning. Warnings are spaced at least five seconds
    /// apart.
    /// </summary>
    private long _lastItemRenderErrorLog;      // Environment.TickCount64, throttle
    /// <summary>Timestamp of the last frame with scene activity; preparation waits for a quiet period after it.</summary>
    internal long PreparationActivityTimestamp => _lastActivityTimestamp;
    /// <summary>Failed scene items skipped without aborting the frame.</summary>
    internal long ItemRenderFailureCount { get; private set; }
    /// <summary>
    /// Items RenderItem reported as drawn in the last non-transition frame. Transition frames leave
    /// it unchanged.
    /// </summary>
    internal int LastRenderedItemCount { get; private set; }
    /// <summary>
    /// When set, image canvases skip both GPU raster paths and always use the Skia CPU path.
    /// </summary>
    internal bool DisableGpuImageRasterization { get; set; }
    /// <summary>
    /// Canvas cache misses served by GPU image or SVG rasterization.
    /// </summary>
    internal long GpuImageRasterCount { get; private set; }
    /// <summary>
    /// Only the exact string "0" disables the feature. Null, empty or any other value enables it.
    /// </summary>
    internal static bool IsGpuSvgRasterizationEnabled(string? setting)
        => setting != "0";
    /// <summary>
    /// A frame with at least this many canvas cache misses is logged as cold by ReportColdFrame.
    /// </summary>
    private const int CanvasMissLogThreshold = 8;
    private int _frameCanvasMisses;

    /// <summary>Per-frame stopwatch split, debug/log instrumentation only.</summary>
    private long _frameLayoutTicks;
    /// <summary>
    /// Ticks spent rasterizing canvas misses in this frame. PreparePendingItems moves its own share
    /// into PreparedRasterTicks.
    /// </summary>
    private long _frameMissRasterTicks;
    private long _frameMissUploadTicks;
    /// <summary>
    /// Tick count of the last cold-frame log. Logs are spaced at least two seconds apart.
    /// </summary>
    private long _lastColdFrameLogTicks;
    /// <summary>
    /// Volatile because the budget may be set from another thread while the render thread reads it
    /// once per frame.
    /// </summary>
    private volatile int _preparationBudgetMs;

    /// <summary>
    /// Set when the current frame changed bounds, opacity, animation clips or rasterized a canvas;
    /// reset at the start of each frame.
    /// </summary>
    private bool _frameActivity;

    /// <summary>
    /// Per-frame fingerprint of animated rotation, pivot and clip state, combined with the
    /// static scene signature to detect activity.
    /// </summary>
    private HashCode _frameRotationSignature;
    /// <summary>
    /// Combined static and animated signature of the last frame. A change counts as scene activity.
    /// </summary>
    private int _lastActivitySignature;
    /// <summary>
    /// Starts at construction time, so idle preparation also waits one quiet period after the
    /// renderer is created.
    /// </summary>
    private long _lastActivityTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// Quiet period after the last scene activity before idle preparation starts.
    /// </summary>
    internal int PreparationQuietMs { get; set; } = 500;
    /// <summary>
    /// Weak identity of the prepared-items array being walked. A new array restarts the cursor at
    /// zero.
    /// </summary>
    private WeakIdentity<PreparedSceneItem[]> _preparedSource;
    /// <summary>
    /// Index of the next prepared item to warm. It only moves forward within one array.
    /// </summary>
    private int _preparedCursor;
    private long _lastPreparationErrorLog;
    internal long PreparedItemCount { get; private set; }
    internal long PreparedLayoutTicks { get; private set; }
    internal long PreparedRasterTicks { get; private set; }
    /// <summary>
    /// Consecutive operator-preview render failures. Only the first of a run is logged, and a
    /// successful preview resets the count.
    /// </summary>
    private int _operatorPreviewFailures;

    /// <summary>Per-frame time budget for idle canvas preparation; zero disables it.</summary>
    public int PreparationBudgetMs
    {
        get => _preparationBudgetMs;
        // Negative values are clamped to zero, which disables preparation.
        set => _preparationBudgetMs = Math.Max(0, value);
    }
    /// <summary>
    /// Warms up pending canvas items into the source cache while the scene is idle, continuing
    /// in prepared-item order within the frame budget. The cold-frame counters are restored
    /// afterwards so preparation work is reported separately.
    /// </summary>
    private void PreparePendingItems(long frameStartTimestamp)
    {
        // The budget is read once, so a concurrent change takes effect on the next frame.
        var budgetMs = _preparationBudgetMs;
        // Preparation is skipped when disabled, during a transition, or less than
        // PreparationQuietMs after the last activity. For example, with the default 500 ms and
        // activity 300 ms ago it returns at once.
        if (budgetMs <= 0
            || _scene.ActiveTransition is not null
            || Stopwatch.GetElapsedTime(_lastActivityTimestamp).TotalMilliseconds < PreparationQuietMs)
            return;

        var prepared = _scene.PreparedItems;
        // The per-frame cold counters are saved here and restored at the end, so preparation work
        // does not make the drawn frame look cold.
        var missesBefore = _frameCanvasMisses;
        var layoutBefore = _frameLayoutTicks;
        var missRasterBefore = _frameMissRasterTicks;
        var missUploadBefore = _frameMissUploadTicks;
        // A new prepared array restarts the walk. Then the leading run of distance-1 items the
        // cursor has already passed is touched so the device cache keeps them. That run ends at
        // the first item whose Distance is not 1.
        if (!_preparedSource.Matches(prepared))
        {
            var identity = default(WeakIdentity<PreparedSceneItem[]>);
            _preparedSource = WeakIdentity<PreparedSceneItem[]>.Capture(prepared, ref identity);
            _preparedCursor = 0;
        }
        // Keep already prepared nearby items warm in the source cache.
        for (var i = 0; i < _preparedCursor && prepared[i].Distance == 1; i++)
            _device.TouchCachedSource(prepared[i].Item.Id, SourceTextureLayer.Primary);
        // The budget is measured from the frame start, so drawing time counts against it. The walk
        // stops at the first item that is not ready instead of skipping past it.
        while (_preparedCursor < prepared.Length
            && Stopwatch.GetElapsedTime(frameStartTimestamp).TotalMilliseconds < budgetMs
            && prepared[_preparedCursor].IsReady)
        {
            // The cursor advances before rendering, so an item that throws is not retried for this
            // array.
            var item = prepared[_preparedCursor++].Item;
            if (item.CanvasRenderer is null)
                continue;
            try
            {
                var bounds = item.Bounds;
                var finalBounds = GetStretchedBounds(item, bounds);
                // Prepared with full opacity, static bounds and the item's base rotation, and with
                // prepareOnly set, so layout, raster and cache upload run but nothing is drawn
                // into the frame.
                RenderCanvasItem(
                    item, bounds,
                    finalBounds.X / _baseWidth, finalBounds.Y / _baseHeight,
                    finalBounds.Width / _baseWidth, finalBounds.Height / _baseHeight,
                    1f, item.Rotation, boundsAnimated: false,
                    prepareOnly: true);
                PreparedItemCount++;
            }
            catch (Exception ex)
            {
                // A failed preparation only skips this item; throttled log.
                var now = Environment.TickCount64;
                // Failures are logged at most once per five seconds. The item is then left behind
                // the cursor.
                if (now - _lastPreparationErrorLog > 5000)
                {
                    _lastPreparationErrorLog = now;
                    DiagnosticsLogger.Warn("Compositor",
                        $"Подготовка элемента «{item.Name}» пропущена: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        // Time spent on preparation is moved into the Prepared* totals, and the per-frame counters
        // are restored to the values saved before preparation.
        PreparedLayoutTicks += _frameLayoutTicks - layoutBefore;
        PreparedRasterTicks += _frameMissRasterTicks - missRasterBefore
            + _frameMissUploadTicks - missUploadBefore;
        _frameCanvasMisses = missesBefore;
        _frameLayoutTicks = layoutBefore;
        _frameMissRasterTicks = missRasterBefore;
        _frameMissUploadTicks = missUploadBefore;
    }

    // Camera LUT/mask processing runs in the compositor's D3D11 device.
    public bool SupportsZeroCopy => true;

    /// <summary>
    /// Mirror of canvas rasters held in the device source cache, keyed by item id and layer. An
    /// entry counts only while the device still holds its PublicationVersion.
    /// </summary>
    private readonly Dictionary<SourceTextureKey, CanvasItemCacheEntry> _canvasCache = new();
    /// <summary>
    /// Copy-on-write array. Writers replace it under _projectionWriteLock, and PresentProjections
    /// iterates whatever array it read.
    /// </summary>
    private volatile D3D11ProjectionOutput[] _projections = Array.Empty<D3D11ProjectionOutput>();
    private readonly Lock _projectionWriteLock = new();
    /// <summary>
    /// Lets FlushPendingProjectionDisposals skip the lock when nothing is queued.
    /// </summary>
    private volatile bool _hasPendingProjectionDisposal;
    /// <summary>
    /// Removed projection outputs waiting to be disposed on the presenting thread. Guarded by
    /// _projectionWriteLock.
    /// </summary>
    private readonly List<D3D11ProjectionOutput> _pendingProjectionDisposal = new();

    /// <summary>
    /// Owns a sibling device, camera filter and renderer rendering the same scene at projection
    /// size. The nested renderer is subscribed to scene item removals so its caches evict too.
    /// </summary>
    private sealed class NativeProjectionStack : IDisposable
    {
        private readonly D3D11SceneGraphRenderer _owner;
        private readonly RecordingScene _scene;
        public D3D11CompositorDevice Device { get; }
        public CameraFilterCompositor CameraFilter { get; }
        public D3D11SceneGraphRenderer Renderer { get; }
        public int Width { get; }
        public int Height { get; }
        private ExceptionDispatchInfo? _terminalFailure;
        private bool _disposed;

        public NativeProjectionStack(
            D3D11SceneGraphRenderer owner, RecordingScene scene, D3D11CompositorDevice device,
            CameraFilterCompositor cameraFilter, D3D11SceneGraphRenderer renderer, int width, int height)
        {
            _owner = owner;
            _scene = scene;
            Device = device;
            CameraFilter = cameraFilter;
            Renderer = renderer;
            // Marks the nested renderer as a native projection renderer before it renders, which
            // fixes its audience handling, timing journal and gauge name.
            renderer._isNativeProjectionRenderer = true;
            Width = width;
            Height = height;
            // Scene removals queue evictions in the nested renderer. Dispose unsubscribes before
            // tearing it down.
            _scene.ItemRemoved += Renderer.EvictItemCaches;
        }

        public void Dispose()
        {
            // A stored failure from an earlier retirement is rethrown on every later call, so the
            // stack is never treated as released after a failed teardown.
            var storedFailure = Volatile.Read(ref _terminalFailure);
            storedFailure?.Throw();
            if (Volatile.Read(ref _disposed)) return;
            try
            {
                // Teardown happens inside the graphics admission. The failure and disposed state
                // are checked again because another thread may have changed them while this one
                // waited.
                using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
                storedFailure = Volatile.Read(ref _terminalFailure);
                storedFailure?.Throw();
                if (_disposed) return;
                _scene.ItemRemoved -= Renderer.EvictItemCaches;
                // Pipeline views are unbound before the renderer, filter and device are disposed
                // in that order, so no bound view outlives its resources.
                Device.UnbindPipelineViews();
                Renderer.Dispose();
                CameraFilter.Dispose();
                Device.Dispose();
                Volatile.Write(ref _disposed, true);
                // Checked once more so a failure recorded concurrently during teardown still
                // surfaces to this caller.
                storedFailure = Volatile.Read(ref _terminalFailure);
                storedFailure?.Throw();
            }
            catch (Exception ex)
            {
                var original = Volatile.Read(ref _terminalFailure);
                // A rethrown stored failure is propagated unchanged. Only a new exception is
                // combined with an earlier one.
                if (original is not null && ReferenceEquals(original.SourceException, ex)) original.Throw();
                var combined = original is null
                    ? ex
                    : new AggregateException("Native projection retirement failed concurrently.",
                        original.SourceException, ex);
                Volatile.Write(ref _terminalFailure, ExceptionDispatchInfo.Capture(combined));
                // The owner records the failure, which then blocks its own rendering. The result
                // it returns, possibly aggregated with reporting failures, replaces the stored
                // failure before being thrown.
                var failure = _owner.RetainNativeProjectionFailure(this, combined);
                Volatile.Write(ref _terminalFailure, failure);
                failure.Throw();
            }
        }
    }

    /// <summary>
    /// Owner object for the cleanup guard when construction failed before a stack existed. It names
    /// whichever parts were created.
    /// </summary>
    private sealed record FailedNativeProjectionConstruction(
        D3D11SceneGraphRenderer Owner, D3D11CompositorDevice? Device,
        CameraFilterCompositor? Filter, D3D11SceneGraphRenderer? Renderer);

    /// <summary>
    /// Caps snapshot size when the caller specifies neither dimension.
    /// </summary>
    private const int MaxNativeSnapshotWidth = 1920;
    private const int MaxNativeSnapshotHeight = 1080;
    /// <summary>
    /// Guards _activeSnapshot and the mutable fields of the request in flight.
    /// </summary>
    private readonly Lock _snapshotGate = new();
    /// <summary>
    /// At most one snapshot request is outstanding. A second request fails until this one is
    /// released.
    /// </summary>
    private SnapshotRequest? _activeSnapshot;
    private readonly Func<SKBitmap, byte[]?> _snapshotEncoder = EncodeSnapshotPng;

    public D3D11SceneGraphRenderer(RecordingScene scene, D3D11CompositorDevice device,
        ICameraFilterCompositor cameraFilter, int width, int height,
        float baseWidth = 1920, float baseHeight = 1080)
    {
        // Non-positive base dimensions fall back to 1920x1080 so item bounds can always be
        // normalized.
        _baseWidth = baseWidth > 0 ? baseWidth : 1920;
        _baseHeight = baseHeight > 0 ? baseHeight : 1080;
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _cameraFilter = cameraFilter ?? throw new ArgumentNullException(nameof(cameraFilter));
        // The filter chain shares this renderer's device and is disposed with the renderer.
        _filterChain = new GpuFilterChain(device);
    }

    internal D3D11SceneGraphRenderer(RecordingScene scene, D3D11CompositorDevice device,
        ICameraFilterCompositor cameraFilter, int width, int height,
        Func<SKBitmap, byte[]?> snapshotEncoder)
        : this(scene, device, cameraFilter, width, height, 1920f, 1080f)
    {
        // Test seam: the encoder replaces the PNG encoder used by snapshot reads. Null is
        // rejected.
        _snapshotEncoder = snapshotEncoder
            ?? throw new ArgumentNullException(nameof(snapshotEncoder));
    }

    /// <summary>
    /// Convenience path with no expectation, no identity requirement and no timeout. Yields only
    /// the PNG bytes, or null.
    /// </summary>
    public async Task<byte[]?> CaptureSnapshotPngAsync(
        int targetWidth, int targetHeight, CancellationToken cancellationToken)
        => (await CaptureSnapshotCore(
            targetWidth, targetHeight, null, false, 0, cancellationToken).ConfigureAwait(false))?.Png;

    public Task<PreviewSnapshot?> CaptureSnapshotAsync(
        PreviewSnapshotRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request path requires a timeout of 1 to 5000 ms. The deadline is then enforced by a
        // linked token source.
        if (request.TimeoutMs is < 1 or > 5000)
            throw new ArgumentOutOfRangeException(nameof(request), "Snapshot timeout must be 1..5000 ms.");
        return CaptureSnapshotCore(request.Width, request.Height,
            request.Expected, true, request.TimeoutMs, cancellationToken);
    }

    private Task<PreviewSnapshot?> CaptureSnapshotCore(
        int targetWidth, int targetHeight, PreviewFrameExpectation? expected,
        bool requireIdentity, int timeoutMs, CancellationToken cancellationToken)
    {
        lock (_snapshotGate)
        {
            // A disposed renderer answers with a null snapshot instead of throwing.
            if (_disposed)
                return Task.FromResult<PreviewSnapshot?>(null);
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<PreviewSnapshot?>(cancellationToken);
            // Overlapping requests are rejected through a faulted task, not a thrown exception.
            if (_activeSnapshot is not null)
                return Task.FromException<PreviewSnapshot?>(new InvalidOperationException(
                    "Snapshot already pending; wait for the previous request to complete before issuing another."));

            // A zero or negative target takes the canvas size. Only when both are unspecified is
            // the result scaled down into 1920x1080, keeping aspect and never upscaling. For
            // example, 3840x2160 gives scale 0.5, so 1920x1080, while 1280x720 keeps scale 1. One
            // given dimension leaves the other at the full canvas size.
            var captureWidth = targetWidth > 0 ? targetWidth : _width;
            var captureHeight = targetHeight > 0 ? targetHeight : _height;
            if (targetWidth <= 0 && targetHeight <= 0)
            {
                var scale = Math.Min(1.0, Math.Min(
                    (double)MaxNativeSnapshotWidth / captureWidth,
                    (double)MaxNativeSnapshotHeight / captureHeight));
                captureWidth = Math.Max(1, (int)(captureWidth * scale));
                captureHeight = Math.Max(1, (int)(captureHeight * scale));
            }
            // 16384 is the bound checked on each axis. Out-of-range sizes fault the task instead
            // of reaching the device.
            if (captureWidth is <= 0 or > 16384)
                return Task.FromException<PreviewSnapshot?>(new ArgumentOutOfRangeException(
                    nameof(targetWidth), "Snapshot width exceeds the D3D11 texture bounds."));
            if (captureHeight is <= 0 or > 16384)
                return Task.FromException<PreviewSnapshot?>(new ArgumentOutOfRangeException(
                    nameof(targetHeight), "Snapshot height exceeds the D3D11 texture bounds."));

            // Only a timed request gets a linked source, so either the caller's token or the
            // deadline cancels it.
            CancellationTokenSource? deadline = timeoutMs > 0
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                : null;
            var request = new SnapshotRequest(
                this, captureWidth, captureHeight,
                expected, requireIdentity, cancellationToken, deadline);
            // The request occupies the slot before the cancellation callback is registered, so a
            // callback always finds it there.
            _activeSnapshot = request;
            var effectiveToken = deadline?.Token ?? cancellationToken;
            request.Cancellation = effectiveToken.Register(static state =>
            {
                var pending = (SnapshotRequest)state!;
                pending.Owner.OnSnapshotCancellation(pending);
            }, request);
            // The timer starts only after registration, so a deadline that fires quickly still
            // reaches OnSnapshotCancellation.
            deadline?.CancelAfter(timeoutMs);
            return request.Completion.Task;
        }
    }

    private void ObservePendingSnapshot(bool publishPreview)
    {
        // Lock-free fast path: most frames have no pending snapshot.
        if (Volatile.Read(ref _activeSnapshot) is null) return;
        lock (_snapshotGate)
        {
            var request = _activeSnapshot;
            // Once a request has started reading back, its diagnostics are frozen.
            if (request is null || request.Started) return;
            // The boundary counter saturates at int.MaxValue instead of wrapping.
            request.ObservedFrameBoundaries = (int)Math.Min(
                int.MaxValue, (long)request.ObservedFrameBoundaries + 1);
            request.LastFrameId = _currentPreviewIdentity.FrameId;
            // Each frame records why it could not satisfy the request: a retained rather than
            // published frame, incomplete camera work, no content identity, or a mismatch with the
            // expectation. These feed the timeout diagnostics.
            var mismatch = publishPreview
                ? PreviewSnapshotMismatch.None
                : PreviewSnapshotMismatch.RetainedFrame;
            if (!_previewFrameComplete)
                mismatch |= PreviewSnapshotMismatch.IncompleteCameraFrame;
            if (_currentPreviewIdentity.ContentIdentity is not { } frameIdentity)
            {
                mismatch |= PreviewSnapshotMismatch.NoSceneFrameIdentity;
            }
            else if (request.Expected is { } expected)
            {
                mismatch |= expected.GetMismatch(new PreviewSnapshotFrame(
                    _currentPreviewIdentity.FrameId,
                    _currentPreviewIdentity.Audience,
                    _currentPreviewIdentity.RenderStartedQpc,
                    _currentPreviewIdentity.RenderCompletedQpc,
                    frameIdentity));
            }
            request.LastMismatch = mismatch;
        }
    }

    private void DrainPendingSnapshot()
    {
        // Called only after a frame was published. The lock is taken only when a request exists.
        if (Volatile.Read(ref _activeSnapshot) is null) return;
        SnapshotRequest request;
        SKBitmap? bitmap = null;
        lock (_snapshotGate)
        {
            var pending = _activeSnapshot;
            if (pending is null || pending.Started) return;
            var frame = _currentPreviewIdentity.ContentIdentity is { } currentIdentity
                ? new PreviewSnapshotFrame(
                    _currentPreviewIdentity.FrameId,
                    _currentPreviewIdentity.Audience,
                    _currentPreviewIdentity.RenderStartedQpc,
                    _currentPreviewIdentity.RenderCompletedQpc,
                    currentIdentity)
                : default(PreviewSnapshotFrame?);
            // A request that requires identity waits for a later frame when this one has no
            // content identity or does not match the expected frame. It stays pending until then
            // or until cancellation.
            if (pending.RequireIdentity
                && (frame is null
                    || (pending.Expected is { } expectedFrame
                        && !expectedFrame.Matches(frame.Value))))
                return;
            request = pending;
            request.Frame = frame;
            // Marking it started stops cancellation from releasing the slot. From here the
            // readback or encode path owns the release.
            request.Started = true;
            request.Stage = PreviewSnapshotStage.ReadingBack;
        }
        try
        {
            // A request cancelled or timed out after it was picked up is only released. No
            // readback is done.
            if (request.Completion.Task.IsCompleted)
            {
                ReleaseSnapshot(request);
                return;
            }
            // A null readback completes the request with a null result after releasing the slot.
            bitmap = _device.ReadBackSnapshotBitmap(request.Width, request.Height);
            if (bitmap is null)
            {
                ReleaseSnapshot(request);
                request.Completion.TrySetResult(null);
                return;
            }
            StartSnapshotEncode(request, bitmap);
            // Ownership of the bitmap passes to the encode task. Clearing the local keeps the
            // catch block from disposing it twice.
            bitmap = null;
        }
        catch (Exception ex)
        {
            bitmap?.Dispose();
            ReleaseSnapshot(request);
            request.Completion.TrySetException(ex);
        }
    }

    private void StartSnapshotEncode(SnapshotRequest request, SKBitmap bitmap)
    {
        // PNG encoding runs on the thread pool so the render thread returns right after the
        // readback.
        lock (_snapshotGate) request.Stage = PreviewSnapshotStage.Encoding;
        _ = Task.Run(() => EncodeSnapshot(request, bitmap));
    }

    private void EncodeSnapshot(SnapshotRequest request, SKBitmap bitmap)
    {
        byte[]? png = null;
        Exception? failure = null;
        try
        {
            // The bitmap is disposed here whether or not encoding runs, and encoding is skipped
            // once the request has already completed.
            using (bitmap)
            {
                if (!request.Completion.Task.IsCompleted)
                    png = _snapshotEncoder(bitmap);
            }
        }
        catch (Exception ex) { failure = ex; }
        finally { ReleaseSnapshot(request); }

        // The slot is released in the finally before the result is set, so a caller resuming on
        // completion can issue a new request without being refused.
        if (failure is not null) request.Completion.TrySetException(failure);
        else request.Completion.TrySetResult(png is null
            ? null : new PreviewSnapshot(png, request.Frame));
    }

    private void ReleaseSnapshot(SnapshotRequest request)
    {
        CancellationTokenRegistration cancellation;
        lock (_snapshotGate)
        {
            cancellation = request.Cancellation;
            // Clears the slot only if it still holds this request, so a newer request is never
            // released by mistake.
            if (ReferenceEquals(_activeSnapshot, request))
                _activeSnapshot = null;
        }
        // Disposing a registration waits for a running callback to finish, and that callback takes
        // the gate, so this is done outside the lock.
        cancellation.Dispose();
        request.Deadline?.Dispose();
    }

    private void OnSnapshotCancellation(SnapshotRequest request)
    {
        bool releaseNow;
        PreviewSnapshotTimeoutDiagnostics diagnostics;
        lock (_snapshotGate)
        {
            // Diagnostics are captured under the lock so the timeout exception reports a
            // consistent stage, frame count and last mismatch.
            diagnostics = new PreviewSnapshotTimeoutDiagnostics(
                request.Stage, request.ObservedFrameBoundaries,
                request.LastFrameId, request.LastMismatch);
            // Only a request that has not started is freed here. A started request is released by
            // its readback or encode path.
            releaseNow = !request.Started && ReferenceEquals(_activeSnapshot, request);
            if (releaseNow) _activeSnapshot = null;
        }
        // Cancellation by the caller's token yields a cancelled task. Otherwise the deadline
        // fired, and the task faults with a timeout exception carrying the diagnostics.
        if (request.CallerToken.IsCancellationRequested)
            request.Completion.TrySetCanceled(request.CallerToken);
        else
            request.Completion.TrySetException(new PreviewSnapshotTimeoutException(diagnostics));

        // Release the registration off the cancellation callback.
        if (releaseNow)
        {
            ThreadPool.QueueUserWorkItem(static pending =>
                pending.Owner.ReleaseSnapshot(pending), request, preferLocal: false);
        }
    }

    private void CancelPendingSnapshotOnDispose()
    {
        SnapshotRequest? releaseNow = null;
        lock (_snapshotGate)
        {
            if (_activeSnapshot is { } request)
            {
                // Every pending request completes as cancelled on dispose. Only an unstarted one
                // is released here.
                request.Completion.TrySetCanceled();
                if (!request.Started)
                {
                    releaseNow = request;
                    _activeSnapshot = null;
                }
            }
        }
        if (releaseNow is not null) ReleaseSnapshot(releaseNow);
    }

    private static byte[]? EncodeSnapshotPng(SKBitmap bitmap)
    {
        // Returns null when Skia yields no image or no encoded data.
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image?.Encode(SKEncodedImageFormat.Png, 90);
        return data?.ToArray();
    }

    private sealed class SnapshotRequest
    {
        public readonly D3D11SceneGraphRenderer Owner;
        public readonly int Width, Height;
        public readonly PreviewFrameExpectation? Expected;
        public readonly bool RequireIdentity;
        public readonly CancellationToken CallerToken;
        public readonly CancellationTokenSource? Deadline;
        public readonly TaskCompletionSource<PreviewSnapshot?> Completion;
        public CancellationTokenRegistration Cancellation;
        public bool Started;
        public PreviewSnapshotFrame? Frame;
        public PreviewSnapshotStage Stage;
        public int ObservedFrameBoundaries;
        public long? LastFrameId;
        public PreviewSnapshotMismatch LastMismatch;

        public SnapshotRequest(
            D3D11SceneGraphRenderer owner, int width, int height,
            PreviewFrameExpectation? expected, bool requireIdentity,
            CancellationToken callerToken, CancellationTokenSource? deadline)
        {
            Owner = owner;
            Width = width;
            Height = height;
            Expected = expected;
            RequireIdentity = requireIdentity;
            CallerToken = callerToken;
            Deadline = deadline;
            // Continuations run asynchronously, so code awaiting a snapshot never resumes on the
            // render thread or inside the gate.
            Completion = new TaskCompletionSource<PreviewSnapshot?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Everything that must match for a cached canvas raster to be reused. RenderCanvasItem
    /// compares all of these fields except RenderVersion and the text-layout fields, which only the
    /// text reuse check reads.
    /// </summary>
    private struct CanvasItemCacheEntry
    {
        public CanvasContentOwner Owner;
        public CanvasContentKey ContentKey;
        public long PublicationVersion;
        public int SurfW;
        public int SurfH;
        public float ContentOffsetX;
        public float ContentOffsetY;
        public long RenderVersion;
        public bool HasReusableTextLayout;
        public Size2D TextLayoutSize;
        public CanvasOverflowInsets TextOverflowInsets;
        public float DrawScaleX;
        public float DrawScaleY;
        public float OriginX;
        public float OriginY;
        public float OverflowLeft;
        public float OverflowTop;
    }

    private void ApplySceneBackgroundColor()
    {
        // The clear colour is recomputed only when the scene's background colour version changes.
        var version = _scene.BackgroundColorVersion;
        if (version == _appliedBackgroundColorVersion)
            return;

        var background = _scene.BackgroundColor;
        // HDR output is detected by the device having a scene HDR10 output.
        _device.ClearColor = ResolveBackgroundClearColor(
            background, _device.SceneHdr10Output != null);
        _appliedBackgroundColorVersion = version;
    }

    /// <remarks>
    /// Without a background colour the clear colour is opaque black. SDR output premultiplies the
    /// colour over opaque black; linear HDR output keeps the straight colour with its alpha.
    /// </remarks>
    internal static Color4 ResolveBackgroundClearColor(
        SceneBackgroundColor? background, bool linearHdr = false)
    {
        // No background colour means opaque black. Otherwise SDR premultiplies the colour over
        // opaque black while linear HDR keeps it straight. For example (255,0,0,128) gives
        // (0.502,0,0,1) in SDR and (1,0,0,0.502) in HDR.
        if (background is not { } color)
            return new Color4(0f, 0f, 0f, 1f);
        var alpha = color.A / 255f;
        return linearHdr
            ? new Color4(color.R / 255f, color.G / 255f, color.B / 255f, alpha)
            : new Color4(color.R / 255f * alpha, color.G / 255f * alpha, color.B / 255f * alpha, 1f);
    }

    private void RenderTransitionFrame(ISceneTransition transition)
    {
        var linearHdrOutput = _device.SceneHdr10Output != null;
        // Transition frames clear to the default colour, and the applied version is reset to -1 so
        // the next normal frame reapplies the scene background.
        _device.ClearColor = ResolveBackgroundClearColor(null, linearHdrOutput);
        _appliedBackgroundColorVersion = -1;
        _device.BeginFrame();
        // A snapshot progress, set for native projection renders, wins over the transition's live
        // progress, so both targets blend the same amount.
        var progress = _renderedTransitionProgress ?? transition.Progress;
        var nativeTransition = transition as INativeSceneTransition;
        // Transitions with no native descriptor blend with a fixed default descriptor.
        var descriptor = nativeTransition?.NativeDescriptor
            ?? new NativeTransitionDescriptor(1, 0, EasingType.Linear);
        var easing = descriptor.Easing;
        // The transition identity is recorded only when the captured publication belongs to this
        // transition and names a from-slide. RenderFrame requires it before giving such a frame a
        // content identity.
        if (_renderedFrameSource is
            {
                Source: { TransitionFromSlideId: { } fromSlideId } source
            }
            && ReferenceEquals(source.Transition, transition))
        {
            _renderedTransitionIdentity = new SceneFrameTransitionIdentity(
                fromSlideId, source.SlideId, progress,
                transition.GetType().Name);
        }
        var transitionType = descriptor.Type;
        var transitionDirection = descriptor.Direction;

        var backgroundItems = _scene.Background.Visible ? _scene.Background.GetItems() : Array.Empty<SceneItem>();
        var fromBackdrop = transition.FromBackdrop;
        // The two passes are blended per group. The outgoing pass (flag true) is cleared with the
        // from-backdrop colour and gets the from-image, and the incoming pass (flag false) gets
        // the current background colour and image.
        _device.BeginTransitionPass(true,
            ResolveBackgroundClearColor(fromBackdrop.Color, linearHdrOutput));
        // The outgoing backdrop image is drawn only while the background layer is visible.
        if (fromBackdrop.Image is { } fromImage && _scene.Background.Visible)
        {
            _backdropItem[0] = fromImage;
            RenderD3D11LayerItems(_backdropItem, _scene.Background.Opacity);
        }

        _device.BeginTransitionPass(false,
            ResolveBackgroundClearColor(_scene.BackgroundColor, linearHdrOutput));
        if (SceneSlideBackdrop.FindImage(backgroundItems) is { } toImage)
        {
            _backdropItem[0] = toImage;
            RenderD3D11LayerItems(_backdropItem, _scene.Background.Opacity);
        }
        // Clears the reused slot so the array does not keep the last backdrop item alive.
        _backdropItem[0] = null!;
        _device.DrawTransitionBlend(progress, transitionType, transitionDirection, easing);
        // Background items other than slide backdrops are not blended. They are drawn once,
        // straight over the blended backdrop.
        foreach (var item in backgroundItems)
        {
            if (!item.IsSlideBackdrop) RenderItem(item, _scene.Background.Opacity);
        }

        var savedAnimationContext = _animationContext;
        var fromContentItems = transition.FromContentItems;
        _device.BeginTransitionPass(true, null);
        var fromContext = transition.FromRenderContext;
        // Outgoing content is evaluated with the transition's saved context but the current
        // audience. The finally restores the frame context even when drawing throws.
        _animationContext = fromContext.WithAudience(savedAnimationContext.Audience);
        try
        {
            RenderD3D11LayerItems(fromContentItems, _scene.Content.Opacity);
        }
        finally
        {
            _animationContext = savedAnimationContext;
        }

        var contentItems = _scene.Content.Visible ? _scene.Content.GetItems() : Array.Empty<SceneItem>();
        _device.BeginTransitionPass(false, null);
        RenderD3D11LayerItems(contentItems, _scene.Content.Opacity);
        _device.DrawTransitionBlend(progress, transitionType, transitionDirection, easing);
        // The overlay layer is not part of the transition and is drawn on top of the blended
        // content.
        if (_scene.Overlay.Visible) RenderD3D11LayerItems(_scene.Overlay.GetItems(), _scene.Overlay.Opacity);
        RevokeUnusedD3D11CameraFrames();
        Interlocked.Increment(ref _frameCount);
    }

    private void RenderD3D11LayerItems(SceneItem[] items, float layerOpacityMultiplier)
    {
        for (var i = 0; i < items.Length; i++)
            RenderItem(items[i], layerOpacityMultiplier);
    }

    public void RenderFrame()
    {
        // Checked before and after entering the admission, because a projection failure may be
        // recorded while this thread waits for it.
        ThrowIfNativeProjectionFailed();
        using var graphicsFrame = NativeModel3DGraphicsAdmission.Shared.Enter();
        ThrowIfNativeProjectionFailed();
        // A disposed renderer returns silently, leaving the previous frame state as it was.
        if (_disposed) return;
        // Versions are captured before drawing, so any scene change during or after the render
        // shows up as a mismatch in later checks.
        _renderedSceneVersion = _scene.SceneVersion;
        _renderedBackgroundVersion = _scene.BackgroundColorVersion;
        var t0 = Stopwatch.GetTimestamp();
        var frameAudience = _animationContext.Audience;
        _renderAudience = frameAudience;
        _retentionDecisionMade = false;
        _currentFrameReady = false;
        _currentPreviewIdentity = default;
        // The publication is captured once, and all identity decisions for this frame refer to
        // this object.
        _renderedFrameSource = _scene.FrameSourcePublication;
        _renderedTransitionIdentity = null;
        // A publication owns its animation schedule; evaluate the frame against it.
        var renderedContext = _animationContext;
        // When the publication carries its own schedule, the frame is evaluated against it,
        // keeping the caller's playback state. The original context is restored in the finally.
        if (_renderedFrameSource?.Source.EvaluationSchedule is { } publishedSchedule)
        {
            _animationContext = new SceneItemRenderContext(
                renderedContext.Time, renderedContext.AnimationStore,
                renderedContext.Phase, renderedContext.Audience,
                publishedSchedule.WithPlaybackState(renderedContext.Schedule?.PlaybackState),
                renderedContext.InteractionTime);
        }
        _renderedAnimationContext = _animationContext;
        _cameraDrawCount = 0;
        // Stays false until drawing finishes, so a throw in RenderFrameCore leaves the frame
        // incomplete and unpublished.
        _previewFrameComplete = false;
        _cameraRenderIncomplete = false;
        _cameraIncompleteOnlyFromBackpressure = true;
        // Completed camera reads are retired before drawing so their slots can admit this frame's
        // reads.
        _cameraGpuReads?.PollCompleted();
        _currentCameraTiming = default;
        CurrentCameraTimingJournal?.BeginFrame();
        try
        {
            RenderFrameCore();
            // Only a frame rendered from the still-current publication, with a matching
            // animation store, playback generation and transition, carries a content identity.
            SceneFrameIdentity? contentIdentity = null;
            // Content identity requires the same publication object, the same animation store, a
            // matching playback generation (0 without a schedule), a recorded transition identity
            // if the publication has a transition, and that transition still being the active one.
            var publication = _renderedFrameSource;
            if (publication is not null
                && ReferenceEquals(publication, _scene.FrameSourcePublication)
                && ReferenceEquals(publication.Source.AnimationStore,
                    renderedContext.AnimationStore)
                && publication.Source.PlaybackGeneration
                    == (renderedContext.Schedule?.PlaybackState?.Generation ?? 0)
                && (publication.Source.Transition is null || _renderedTransitionIdentity.HasValue)
                && ReferenceEquals(publication.Source.Transition, _scene.ActiveTransition))
            {
                contentIdentity = new SceneFrameIdentity(
                    publication.Source.DocumentToken, publication.Source.Revision,
                    publication.Source.SlideId, publication.Epoch,
                    publication.Source.PlaybackGeneration,
                    renderedContext.Phase, renderedContext.Time,
                    renderedContext.Schedule?.PlaybackState?.ReleasedClickOrdinal ?? 0,
                    _renderedTransitionIdentity);
            }
            // A frame is complete when no camera in it failed to present. Cameras rejected by
            // their own state do not count as failures.
            _previewFrameComplete = !_cameraRenderIncomplete;
            var renderCompleted = Stopwatch.GetTimestamp();
            if (_previewFrameComplete)
            {
                _currentFrameReady = true;
                // The timing journal closes the frame under the matching kind: native projection,
                // operator preview or program. A frame with no journal gets default timing.
                _currentCameraTiming = _isNativeProjectionRenderer
                    ? (CurrentCameraTimingJournal?.CompleteNativeProjection(renderCompleted) ?? default)
                    : frameAudience == SceneRenderAudience.OperatorPreview
                        ? (CurrentCameraTimingJournal?.CompleteOperatorPreview(renderCompleted) ?? default)
                        : (CurrentCameraTimingJournal?.CompleteProgram(renderCompleted) ?? default);
            }
            else if (_cameraIncompleteOnlyFromBackpressure &&
                (_isNativeProjectionRenderer || frameAudience == SceneRenderAudience.Program) &&
                _retainedSceneVersion == _renderedSceneVersion &&
                _retainedBackgroundVersion == _renderedBackgroundVersion &&
                _renderedSceneVersion == _scene.SceneVersion &&
                _renderedBackgroundVersion == _scene.BackgroundColorVersion &&
                _device.RestoreRetainedProgramFrame())
            {
                // A backpressured camera pass does not change the scene or background
                // version: hold the complete retained program frame and its identity.
                _currentFrameReady = true;
                // The retained frame stands in only when every camera failure was read
                // backpressure, the frame is for program or native projection, and retained,
                // rendered and live scene and background versions all agree. In that case its
                // timing and identity are reused as well.
                _currentCameraTiming = _retainedCameraTiming;
                contentIdentity = _retainedContentIdentity;
                HeldCameraProgramFrames++;
            }
            // Every frame receives a new process-wide id, even incomplete ones, but its content
            // identity is null unless the checks above succeeded.
            _currentPreviewIdentity = new PreviewFrameIdentity(
                Interlocked.Increment(ref s_previewFrameId),
                frameAudience, t0, renderCompleted, _cameraDrawCount,
                _currentCameraTiming, contentIdentity);
            _device.PreviewPixelProbe?.RenderCompleted(
                _device, _currentPreviewIdentity, _previewFrameComplete);
            // Pool trimming runs at most once per second, measured from the frame start.
            if (t0 >= _nextPoolTrim) TrimIdlePools(t0);
        }
        finally
        {
            // Restores the caller's context, so the published schedule applies only to this frame.
            _animationContext = renderedContext;
            // Submitted camera reads are flushed even when rendering throws, so their retirement
            // can proceed.
            _cameraGpuReads?.FlushSubmitted();
            // Only program renderers contribute to the program render metric.
            if (!_isNativeProjectionRenderer && !_isAuxiliaryPreviewRenderer)
                MetricsExporter.ProgramRender.RecordSince(t0);
            // The gauge is registered once, named by role, and receives cache diagnostics after
            // every frame.
            var cacheGauge = _cacheGauge ??= MemoryCacheGauges.RegisterCompositor(
                _isAuxiliaryPreviewRenderer ? "d3d11-auxiliary-preview"
                : _isNativeProjectionRenderer ? "d3d11-projection" : "d3d11");
            var diagnostics = CacheDiagnostics;
            cacheGauge.Publish(ref diagnostics);
        }
    }

    /// <summary>
    /// Aggregate resident working set of every cache this renderer can allocate.
    /// </summary>
    internal CompositorCacheDiagnostics CacheDiagnostics => new(
        _device.SourceCacheEntries, _canvasCache.Count,
        _device.SourceCacheBytesAfterEviction, _device.SourceCacheBudgetBytes,
        _device.SourceCacheOverBudgetBytes,
        _device.MaxSourceCacheBytes,
        _device.SourceCacheEvictions, _filterChain.CachedResultCount, _filterChain.CachedResultBytes,
        _canvasScratch.RetainedBytes, _canvasScratch.Allocations,
        _device.ImageUploadBytes, _device.ImageUploadAllocations, _device.ImageUploadReplacements,
        _device.SvgGpuRasterizations, _device.SvgGpuSurfaceRebuilds,
        _device.SvgGpuSurfaceBytes, _device.SvgGpuSurfacePeakBytes,
        _canvasScratch.RetiredCount + _device.ImageUploadRetired
            + _device.SvgGpuRetiredSurfaces,
        _canvasScratch.DestroyFailures + _device.ImageUploadDestroyFailures
            + _device.SvgGpuSurfaceDestroyFailures,
        _canvasScratch.IdleTrims + _device.RasterPoolIdleTrims);

    /// <summary>
    /// Releases raster scratch surfaces and canvas raster/upload resources that have been idle
    /// for <see cref="PoolTrimWindow"/>. Runs at most once per second.
    /// </summary>
    internal int TrimIdlePools(long now)
    {
        // The next trim is scheduled one second later before any work, so a trim that throws does
        // not run again every frame.
        _nextPoolTrim = now + Stopwatch.Frequency;
        var released = _canvasScratch.TrimIdle(now, PoolTrimWindow)
            + _device.TrimIdleRasterResources(now, PoolTrimWindow);
        if (released != 0)
            DiagnosticsLogger.Log("D3D11SceneGraphRenderer",
                $"Released {released} pooled rasterizer resources idle or oversized for " +
                $"{PoolTrimWindow / Stopwatch.Frequency} s.");
        return released;
    }

    private void RenderFrameCore()
    {
        // The scene's render-read scope is held for the whole frame, covering the prepass, drawing
        // and preparation.
        using (_scene.BeginRenderRead())
        {
            // Queued evictions are applied first, so removed items' caches are gone before
            // anything is drawn.
            DrainPendingEvictions();
            // A new stamp per frame lets RevokeUnusedD3D11CameraFrames tell which camera states
            // drew in this frame.
            _cameraFrameStamp++;
            _frameCanvasMisses = 0;
            _frameLayoutTicks = 0;
            _frameMissRasterTicks = 0;
            _frameMissUploadTicks = 0;

            // The native projection renderer uses the snapshot it was given. Otherwise a completed
            // transition is cleared from the scene, and if clearing fails because another
            // transition replaced it, the replacement is rendered instead.
            var transition = _useProjectionTransitionSnapshot
                ? _projectionTransitionSnapshot : _scene.ActiveTransition;
            if (!_useProjectionTransitionSnapshot
                && transition is not null && transition.IsComplete)
            {
                if (_scene.TryClearActiveTransition(transition))
                    transition = null;
                else
                    transition = _scene.ActiveTransition;
            }
            _renderedTransition = transition;
            _renderedTransitionProgress = _useProjectionTransitionSnapshot
                ? _projectionTransitionProgress
                : transition?.Progress;
            // Start time for copy timing, and also the frame start passed to PreparePendingItems
            // for its budget.
            var nToneStart = Stopwatch.GetTimestamp();
            var nativeModelPrepass = _nativeModelPrepass;
            var prepassSceneItems = _scene.GetSnapshot();
            var prepassTransitionItems = transition?.FromContentItems ?? Array.Empty<SceneItem>();
            // Scale factors from base coordinates to render-target pixels, per axis.
            var prepassCanvasScale = _width / _baseWidth;
            var prepassRenderHeight = _height / _baseHeight;
            var device = _device.GetD3D11DeviceContext().Item1;
            // Zero pointer when the device has no immediate context to hand to the prepass.
            var prepassContextPointer = device?.NativePointer ?? nint.Zero;
            // Stopwatch ticks converted to nanoseconds. At a 10 MHz frequency each tick is 100 ns.
            var prepassNow = (long)(Stopwatch.GetTimestamp() *
                (1_000_000_000.0 / Stopwatch.Frequency));
            var animationContext = _animationContext;
            var incomingAnimationContext = transition?.FromRenderContext ?? default;
            // The prepass sees both current and outgoing items, with the outgoing context taking
            // the current audience.
            nativeModelPrepass.Prepare(
                prepassSceneItems, prepassTransitionItems,
                prepassCanvasScale, prepassRenderHeight, prepassContextPointer, prepassNow,
                animationContext,
                incomingAnimationContext.WithAudience(_animationContext.Audience));
            if (transition is not null)
            {
                // Transition frames return early. They do not update draw time,
                // LastRenderedItemCount, activity or preparation.
                RenderTransitionFrame(transition);
                ReportColdFrame();
                return;
            }

            // A second snapshot is taken after the prepass and is the one drawn.
            var snapshot = _scene.GetSnapshot();

            _lastCopyMs = Stopwatch.GetElapsedTime(nToneStart).TotalMilliseconds;
            var gupStart = Stopwatch.GetTimestamp();
            ApplySceneBackgroundColor();
            _device.BeginFrame();
            var drawn = 0;

            var backgroundOpacity = _scene.Background.Opacity;
            var canvasOpacity = _scene.Content.Opacity;
            var overlayOpacity = _scene.Overlay.Opacity;
            _frameActivity = false;
            _frameRotationSignature = default;
            var staticSignature = new HashCode();
            foreach (var item in snapshot)
            {
                // Layer indices: 0 background, 1 content, 2 overlay.
                var layerOpacityMultiplier = item.LayerIndex switch
                {
                    0 => backgroundOpacity,
                    1 => canvasOpacity,
                    2 => overlayOpacity,
                    _ => 1.0f
                };
                // Items that are hidden, transparent, sourceless or failed return false and are
                // not counted.
                if (RenderItem(item, layerOpacityMultiplier))
                    drawn++;
                // Every snapshot item feeds the static signature, including hidden ones, so
                // visibility changes count as activity.
                AddToActivitySignature(ref staticSignature, item);
            }

            LastRenderedItemCount = drawn;
            // Releases device camera frames no longer drawn by any item in this frame.
            RevokeUnusedD3D11CameraFrames();

            // Static and animated signatures are combined. A change from the previous frame, or
            // any flagged activity, restarts the quiet period.
            TrackPreparationActivity(
                snapshot, HashCode.Combine(staticSignature.ToHashCode(), _frameRotationSignature.ToHashCode()));
            ReportColdFrame();
            _lastDrawMs = Stopwatch.GetElapsedTime(gupStart).TotalMilliseconds;
            if (!_isNativeProjectionRenderer && !_isAuxiliaryPreviewRenderer)
                MetricsExporter.LastDrawMs = _lastDrawMs;
            // Idle preparation runs after drawing with whatever budget remains since the frame
            // start.
            PreparePendingItems(nToneStart);

            var frame = Interlocked.Increment(ref _frameCount);
            // Every 60th frame logs the total of copy, draw and last readback time. The auxiliary
            // preview does not log.
            if (frame % 60 == 0 && !_isAuxiliaryPreviewRenderer)
            {
                var total = _lastCopyMs + _lastDrawMs + _lastReadbackMs;
                DiagnosticsLogger.Frame("D3D11Compositor", frame, total, drawn, snapshot.Length);
            }
        }
    }

    /// <summary>
    /// Returns true when the item reached a draw path without throwing. Hidden, fully transparent,
    /// clipped-away and failed items return false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool RenderItem(SceneItem item, float layerOpacityMultiplier)
    {
        // In operator preview only, the text element being edited is skipped. Program and
        // projection frames still draw it.
        if (_animationContext.Audience == SceneRenderAudience.OperatorPreview
            && _previewEditingElementId is not null
            && item.CanvasRenderer is TextCanvasRenderer
            && string.Equals(item.ElementId, _previewEditingElementId, StringComparison.Ordinal))
        {
            return false; // Program remains intact; only the preview hides the edited element.
        }
        var baseBounds = item.Bounds;
        var baseRotation = item.Rotation;

        // Animated bounds, opacity, rotation, pivot and clip are resolved against the current
        // context and base canvas size.
        var effective = SceneItemAnimationResolver.Resolve(
            item, _animationContext, baseBounds, baseRotation,
            new Size2D(_baseWidth, _baseHeight));

        // An item that lost its foreground renderer has its foreground raster dropped from both
        // caches.
        if (item.ForegroundRenderer is null
            && _canvasCache.Remove(new SourceTextureKey(item.Id, SourceTextureLayer.Foreground)))
        {
            _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Foreground));
        }

        if (!effective.Visible)
            return false;

        // Items with no source of any kind drop ownership records and the primary texture. The
        // non-short-circuit OR cleans both dictionaries.
        if (item.Video is null && item.CanvasRenderer is null && item.ForegroundRenderer is null)
        {
            if ((_genericSourceStates.Count != 0 && _genericSourceStates.Remove(item.Id))
                | (_bgraSourceOwners.Count != 0 && _bgraSourceOwners.Remove(item.Id)))
            {
                _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Primary));
            }
            return false;
        }

        var bounds = effective.Bounds;
        float opacity = effective.Opacity;

        // Zero opacity, from the item or from the layer multiplier, skips drawing entirely.
        if (opacity <= 0f) return false;
        if (opacity * layerOpacityMultiplier <= 0f) return false;

        var stretchedBounds = GetStretchedBounds(item, bounds);
        var intentBounds = effective.CenteredRotationBounds(
            _width / _baseWidth, _height / _baseHeight);
        // Stretch-adjusted bounds are shifted by the offset between the rotation-centred intent
        // bounds and the animated bounds. For example bounds X 100, intent X 90 and stretched X
        // 110 give raster X 100.
        var rasterBounds = new RectF(
            stretchedBounds.X + intentBounds.X - bounds.X,
            stretchedBounds.Y + intentBounds.Y - bounds.Y,
            stretchedBounds.Width, stretchedBounds.Height);

        // Normalized to the base canvas. X 960 on a 1920 base becomes 0.5.
        var sx = rasterBounds.X / _baseWidth;
        var sy = rasterBounds.Y / _baseHeight;
        var sw = rasterBounds.Width / _baseWidth;
        var sh = rasterBounds.Height / _baseHeight;
        var combinedOpF = opacity * layerOpacityMultiplier;
        var boundsChanged = bounds.X != baseBounds.X || bounds.Y != baseBounds.Y
            || bounds.Width != baseBounds.Width || bounds.Height != baseBounds.Height;

        // Animated rotation, pivot and clips go into the per-frame signature, so animation counts
        // as activity even with static bounds.
        _frameRotationSignature.Add(effective.Rotation);
        _frameRotationSignature.Add(effective.Pivot);
        _frameRotationSignature.Add(item.Clips);
        _frameRotationSignature.Add(effective.AnimationClip);
        // Moved or resized bounds, changed opacity, any video source or an active animation clip
        // mark the frame active.
        if (boundsChanged || opacity != item.Opacity || item.Video is not null
            || effective.AnimationClip.IsActive)
            _frameActivity = true;

        var overlayRenderer = item.ForegroundRenderer;
        var clipped = false;
        try
        {
            if (overlayRenderer is not null)
            {
                var overlayCanvasContext = _animationContext with
                {
                    CommittedElement = item.CommittedElement
                };
                var layoutStart = Stopwatch.GetTimestamp();
                // Foreground layout runs before drawing so empty foreground content can be
                // detected and its raster dropped.
                overlayRenderer.UpdateLayout(overlayCanvasContext);
                _frameLayoutTicks += Stopwatch.GetTimestamp() - layoutStart;
                if (!overlayRenderer.HasVisibleContent)
                {
                    if (_canvasCache.Remove(new SourceTextureKey(item.Id, SourceTextureLayer.Foreground)))
                        _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Foreground));
                    overlayRenderer = null;
                }
            }
            // With a foreground layer and partial opacity, both layers draw at full opacity inside
            // a group that applies the combined opacity once, so overlapping layers do not
            // double-blend.
            var hasGroupOpacity = overlayRenderer is not null && combinedOpF < 1f;
            var hasClip = !item.Clips.IsEmpty
                || effective.AnimationClip.IsActive;
            clipped = hasClip | hasGroupOpacity;
            var drawOpacity = hasGroupOpacity ? 1f : combinedOpF;
            // When the clip or group cannot begin, the item is not drawn.
            if (clipped
                && !_device.BeginElementClip(
                    item.Clips, in effective, _baseWidth, _baseHeight,
                    hasGroupOpacity, hasGroupOpacity ? Math.Clamp(combinedOpF, 0f, 1f) : 1f))
            {
                return false;
            }
            // A generic ownership record is dropped, together with its texture, once the item
            // switched to a canvas, camera or BGRA source.
            var hasGenericOwner = _genericSourceStates.Count != 0
                && (item.CanvasRenderer is not null
                    || item.Video is CameraFrameProvider or IBgraGpuFrameProvider);
            if (hasGenericOwner && _genericSourceStates.Remove(item.Id))
            {
                _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Primary));
            }
            if (_bgraSourceOwners.Count != 0 && item.Video is not IBgraGpuFrameProvider
                && _bgraSourceOwners.Remove(item.Id))
            {
                _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Primary));
            }
            // Items that are neither canvas, video nor BGRA lose any retained canvas raster here.
            // The video and BGRA paths do this themselves once they get a frame.
            if (item.CanvasRenderer is null
                && item.Video is not (VideoFrameProvider or IBgraGpuFrameProvider))
                InvalidateCanvasSource(item.Id);

            // A canvas renderer takes precedence over any video source. The video checks run in a
            // fixed order, the more specific provider types first.
            if (item.CanvasRenderer is not null)
            {
                RenderCanvasItem(item, baseBounds, sx, sy, sw, sh, drawOpacity, effective.Rotation, boundsChanged,
                    layer: SourceTextureLayer.Primary);
            }
            else if (item.Video is CameraFrameProvider)
            {
                RenderCamera(item, sx, sy, sw, sh, drawOpacity, effective.Rotation, baseRotation);
            }
            else if (item.Video is VideoFrameProvider)
            {
                RenderVideoNv12(item, sx, sy, sw, sh, drawOpacity, effective.Rotation);
            }
            else if (item.Video is IBgraGpuFrameProvider)
            {
                RenderBgra(item, sx, sy, sw, sh, drawOpacity, effective.Rotation);
            }
            else if (item.Video is StaticBitmapFrameProvider)
            {
                RenderBitmap(item, sx, sy, sw, sh, drawOpacity, effective.Rotation);
            }
            else if (item.Video is not null)
            {
                RenderGeneric(item, sx, sy, sw, sh, drawOpacity, effective.Rotation);
            }

            if (overlayRenderer is not null)
            {
                // The foreground overlay is placed with the intent bounds, not the stretched
                // bounds, and reuses the layout already computed.
                RenderCanvasItem(
                    item, baseBounds,
                    intentBounds.X / _baseWidth, intentBounds.Y / _baseHeight,
                    intentBounds.Width / _baseWidth, intentBounds.Height / _baseHeight,
                    drawOpacity, effective.Rotation, boundsChanged,
                    overlayRenderer, layer: SourceTextureLayer.Foreground, layoutPrepared: true);
            }

            if (clipped)
            {
                // Cleared before ending the clip so the finally does not end it a second time.
                clipped = false;
                _device.EndElementClip(true);
            }
        }
        catch (Exception ex)
        {
            // A throwing camera item makes the frame incomplete, and not because of backpressure,
            // so no retained frame can replace it.
            if (item.CanvasRenderer is null && item.Video is CameraFrameProvider)
            {
                _cameraRenderIncomplete = true;
                _cameraIncompleteOnlyFromBackpressure = false;
            }
            ItemRenderFailureCount++;
            // Faults that need device recovery are rethrown to abort the frame. Any other failure
            // skips only this item.
            if (GpuFaultClassifier.Classify(GpuFaultOperation.Render, ex).RequiresRecovery)
                throw;
            var now = Environment.TickCount64;
            // At most one warning per five seconds. The total failure count is in the message.
            if (now - _lastItemRenderErrorLog > 5000)
            {
                _lastItemRenderErrorLog = now;
                var detail = ex.InnerException is null
                    ? ex.Message
                    : ex.Message + " " + ex.GetBaseException().Message;
                DiagnosticsLogger.Warn("Compositor",
                    $"Рендер элемента «{item.Name}» пропущен (сбоев всего: {ItemRenderFailureCount}): {ex.GetType().Name}: {detail}");
            }
            return false;
        }
        finally
        {
            // Reached with clipped still set only on an exception or early return. The clip is
            // then closed with false.
            if (clipped)
                _device.EndElementClip(false);
        }
        return true;
    }

    /// <summary>
    /// Logs a throttled summary when a frame missed the canvas cache for many items.
    /// </summary>
    private void ReportColdFrame()
    {
        // Frames under eight misses are not logged, and logging is limited to one line every two
        // seconds. Tick totals are converted to milliseconds.
        if (_frameCanvasMisses < CanvasMissLogThreshold) return;
        var now = Environment.TickCount64;
        if (now - _lastColdFrameLogTicks < 2000) return;
        _lastColdFrameLogTicks = now;
        var ms = 1000.0 / Stopwatch.Frequency;
        DiagnosticsLogger.Log("D3D11Compositor",
            $"canvas cold frame: misses={_frameCanvasMisses}, " +
            $"layout={_frameLayoutTicks * ms:F1}ms, raster={_frameMissRasterTicks * ms:F1}ms, " +
            $"upload={_frameMissUploadTicks * ms:F1}ms");
    }

    /// <summary>
    /// Adds the item's static geometry, visibility, committed element and canvas render
    /// version to the frame's activity signature.
    /// </summary>
    private static void AddToActivitySignature(ref HashCode signature, SceneItem item)
    {
        // Only base, unanimated properties go in here. Animated state is added per item in
        // RenderItem.
        var bounds = item.Bounds;
        signature.Add(item.Id);
        signature.Add(bounds.X);
        signature.Add(bounds.Y);
        signature.Add(bounds.Width);
        signature.Add(bounds.Height);
        signature.Add(item.Opacity);
        signature.Add(item.Rotation);
        signature.Add(item.Visible);
        signature.Add(item.CommittedElement);
        signature.Add(item.CanvasRenderer?.RenderVersion ?? 0);
    }

    private void TrackPreparationActivity(SceneItem[] items, int signature)
    {
        // The quiet period restarts when the frame flagged activity or the combined signature
        // changed since the last frame.
        if (_frameActivity || signature != _lastActivitySignature)
        {
            _lastActivitySignature = signature;
            _lastActivityTimestamp = Stopwatch.GetTimestamp();
        }
    }

    internal int FrameCanvasMisses => _frameCanvasMisses;
    /// <summary>
    /// Falls back to 1 for a zero height. For example 1920x1080 gives about 1.778.
    /// </summary>
    private float RtAspect => _height > 0 ? (float)_width / _height : 1f;

    /// <param name="prepareOnly">
    /// Layout, raster and cache upload only; nothing is drawn for the current frame.
    /// </param>
    private void RenderCanvasItem(
        SceneItem item, RectF sourceBounds,
        float dx, float dy, float dw, float dh, float opacity, float rot, bool boundsAnimated,
        IDirectCanvasRenderer? fallbackRenderer = null, bool prepareOnly = false,
        SourceTextureLayer layer = SourceTextureLayer.Primary,
        bool layoutPrepared = false)
    {
        // Stays empty unless an image renderer offers a GPU raster.
        var gpuRaster = default(ImageCanvasRenderer.RasterImage);
        var renderer = fallbackRenderer ?? item.CanvasRenderer!;
        var sourceKey = new SourceTextureKey(item.Id, layer);
        // The primary layer with its own renderer, and the foreground layer, bind the committed
        // element. A fallback renderer on the primary layer binds null.
        var committedElement = fallbackRenderer is null || layer == SourceTextureLayer.Foreground
            ? item.CommittedElement : null;
        var renderContext = _animationContext with
        {
            CommittedElement = committedElement
        };
        if (renderer is ImageCanvasRenderer closedImageRenderer)
            closedImageRenderer.BindCommittedInput(committedElement);
        else if (renderer is TextCanvasRenderer closedTextRenderer)
            closedTextRenderer.BindCommittedInput(committedElement);
        // Rotation animation is looked up from the schedule by element id. Preparation ignores it
        // because prepared items are static.
        var rotationAnimated = !prepareOnly && item.ElementId is { } rotationElementId
            && renderContext.Schedule?.ElementsWithRotationAnimation.Contains(rotationElementId) == true;
        var renderVersion = renderer.RenderVersion;
        var contentAnimated = item.ElementId is { } contentElementId
            && renderContext.Schedule?.ElementsWithContentAnimation.Contains(contentElementId) == true;
        var textRenderer = renderer as TextCanvasRenderer;
        var layoutSize = textRenderer?.LayoutSize ?? default;
        var hasCachedSource = _canvasCache.TryGetValue(sourceKey, out var cachedSource);
        // Text may skip layout only when its content key does not depend on the owner, nothing is
        // animated, and the cached entry has the same owner, render version, layout size and
        // content key.
        var reusableText = textRenderer is not null
            && textRenderer.HasOwnerIndependentContentKey
            && !contentAnimated && !boundsAnimated
            && hasCachedSource
            && cachedSource.HasReusableTextLayout
            && CanvasContentOwnership.IsSameOwner(ref cachedSource.Owner, renderer)
            && cachedSource.RenderVersion == renderVersion
            && cachedSource.TextLayoutSize == layoutSize
            && cachedSource.ContentKey == renderer.GetContentKey(ref renderContext);
        // An image renderer that can defer layout may skip it when static and when the cached
        // owner and content key still match.
        var reusableImage = renderer is ImageCanvasRenderer imageRenderer
            && imageRenderer.CanDeferLayout && !contentAnimated && !boundsAnimated
            && hasCachedSource
            && CanvasContentOwnership.IsSameOwner(ref cachedSource.Owner, renderer)
            && cachedSource.ContentKey == renderer.GetContentKey(ref renderContext);
        var layoutDeferred = layoutPrepared || reusableText || reusableImage;

        var layoutStart = Stopwatch.GetTimestamp();
        // Stroke canvases are not laid out here. They are laid out only on the deferred path after
        // a cache miss.
        if (!layoutDeferred && renderer is not StrokeCanvasRenderer)
            renderer.UpdateLayout(renderContext);
        _frameLayoutTicks += Stopwatch.GetTimestamp() - layoutStart;
        if (!layoutDeferred)
            renderVersion = renderer.RenderVersion;
        // With nothing visible, both cache entries are removed and nothing is drawn.
        if (!renderer.HasVisibleContent)
        {
            _canvasCache.Remove(sourceKey);
            _device.RemoveCachedSource(sourceKey);
            return;
        }

        var scaleX = _width / _baseWidth;
        var scaleY = _height / _baseHeight;
        // Reused text keeps the cached overflow insets, because its layout was skipped.
        var overflowInsets = reusableText ? cachedSource.TextOverflowInsets : renderer.OverflowInsets;
        // A rotating item needs symmetric, unclamped padding around its centre.
        if (rotationAnimated)
        {
            // The larger inset per axis is applied to both sides, so the item stays centred while
            // it rotates.
            var horizontalInset = Math.Max(overflowInsets.Left, overflowInsets.Right);
            var verticalInset = Math.Max(overflowInsets.Top, overflowInsets.Bottom);
            overflowInsets = new CanvasOverflowInsets(
                horizontalInset, verticalInset, horizontalInset, verticalInset);
        }
        // Static overflow is clamped to the base canvas, while rotating content gets unlimited
        // room.
        var overflow = overflowInsets
            .FitWithin(sourceBounds.Width, sourceBounds.Height,
                rotationAnimated ? float.MaxValue : _baseWidth,
                rotationAnimated ? float.MaxValue : _baseHeight);
        // Overflow in base units is converted to destination units per axis. For example width 200
        // and dw 0.1 give 0.0005 per unit, so 20 units of left overflow move dx by 0.01 and widen
        // dw by the total overflow.
        var overflowScaleX = sourceBounds.Width > 0 ? dw / sourceBounds.Width : 0f;
        var overflowScaleY = sourceBounds.Height > 0 ? dh / sourceBounds.Height : 0f;
        dx -= overflow.Left * overflowScaleX;
        dy -= overflow.Top * overflowScaleY;
        dw += (overflow.Left + overflow.Right) * overflowScaleX;
        dh += (overflow.Top + overflow.Bottom) * overflowScaleY;
        var contentWidth = sourceBounds.Width + overflow.Left + overflow.Right;
        var contentHeight = sourceBounds.Height + overflow.Top + overflow.Bottom;
        // Zero, negative or non-finite content size draws nothing.
        if (contentWidth <= 0 || contentHeight <= 0
            || !float.IsFinite(contentWidth)
            || !float.IsFinite(contentHeight))
            return;

        // Text whose key depends on its owner prepares its PDF raster at the target scale first,
        // then its render version is read again.
        if (renderer is TextCanvasRenderer hostPreparedTextRenderer
            && !hostPreparedTextRenderer.HasOwnerIndependentContentKey)
        {
            var hostPreparationMatrix = SKMatrix.CreateScale(scaleX, scaleY);
            hostPreparedTextRenderer.PreparePdfRaster(
                hostPreparationMatrix, CancellationToken.None,
                false, PdfRasterPriority.Visible);
            renderVersion = renderer.RenderVersion;
        }
        var contentKey = renderer.GetContentKey(ref renderContext);
        // Filter chains apply only to the primary layer.
        var useFilterChain = layer == SourceTextureLayer.Primary
            && item.Filters.Count > 0;
        // Static, unrotated content larger than the viewport (and stroke/geometric canvases)
        // is cropped to its visible part before rasterization.
        var viewportOffsetX = 0f;
        // Static unrotated content larger than the target, and every stroke or geometric canvas,
        // is cropped to its visible part. When the crop finds nothing visible, nothing is drawn or
        // cached.
        var viewportOffsetY = 0f;
        var exceedsViewport = contentWidth * scaleX > _width || contentHeight * scaleY > _height;
        var rasterAsAsset = rot == 0f && !rotationAnimated && !boundsAnimated && !contentAnimated
            && (exceedsViewport
                || renderer is StrokeCanvasRenderer or GeometricCanvasRenderer);
        if (rasterAsAsset)
        {
            if (!CanvasItemViewportCrop.TryCompute(
                    dx, dy, dw, dh, contentWidth, contentHeight, out var canvasCrop))
                return;
            dx = canvasCrop.Dx;
            dy = canvasCrop.Dy;
            dw = canvasCrop.Dw;
            dh = canvasCrop.Dh;
            viewportOffsetX = canvasCrop.ContentOffsetX;
            viewportOffsetY = canvasCrop.ContentOffsetY;
            contentWidth = canvasCrop.ContentWidth;
            contentHeight = canvasCrop.ContentHeight;
        }

        // The plan picks the raster surface size and final destination. It is told whether the
        // item is fully static.
        var plan = CanvasItemPlacement.Compute(
            dx, dy, dw, dh, _width, _height,
            contentWidth, contentHeight, scaleX, scaleY,
            !contentAnimated && !boundsAnimated
                && !rotationAnimated && rot == 0f);
        var surfW = plan.SurfW;
        var surfH = plan.SurfH;
        dx = plan.Dx;
        dy = plan.Dy;
        dw = plan.Dw;
        dh = plan.Dh;
        var drawScaleX = plan.DrawScaleX;
        var drawScaleY = plan.DrawScaleY;
        // A stroke is drawn in scene coordinates, so its origin is part of the cache key.
        var originX = renderer is StrokeCanvasRenderer ? sourceBounds.X : 0f;
        // A stroke is drawn in scene coordinates, so its origin must match for a cached raster to
        // be reused.
        var originY = renderer is StrokeCanvasRenderer ? sourceBounds.Y : 0f;

        // A hit needs matching owner, content key, surface size, crop offset, draw scale, origin
        // and overflow, and the device must still hold this publication.
        if (hasCachedSource
            && CanvasContentOwnership.IsSameOwner(ref cachedSource.Owner, renderer)
            && cachedSource.ContentKey == contentKey && cachedSource.SurfW == surfW
            && cachedSource.SurfH == surfH
            && cachedSource.ContentOffsetX == viewportOffsetX
            && cachedSource.ContentOffsetY == viewportOffsetY
            && cachedSource.DrawScaleX == drawScaleX && cachedSource.DrawScaleY == drawScaleY
            && cachedSource.OriginX == originX && cachedSource.OriginY == originY
            && cachedSource.OverflowLeft == overflow.Left
            && cachedSource.OverflowTop == overflow.Top
            && _device.HasCachedSource(item.Id, cachedSource.PublicationVersion, layer))
        {
            // Preparation stops on a hit. The cache is already warm.
            if (prepareOnly)
                return;
            if (useFilterChain)
            {
                var cachedSrv = _device.GetCachedSourceSrv(
                    item.Id, out var texScaleX, out var texScaleY, layer);
                if (cachedSrv is not null
                    && TryApplyFilterChain(item, cachedSrv, surfW, surfH, texScaleX, texScaleY,
                        dx, dy, dw, dh, opacity, rot, false,
                        new GpuFilterChain.SourcePublication(
                            renderer, cachedSource.PublicationVersion, 0,
                            GpuFilterChain.SourceKind.Canvas)))
                {
                    return;
                }
            }
            // A cached source that cannot be drawn falls through and is rasterized again.
            if (_device.DrawCachedSource(item.Id, dx, dy, dw, dh, opacity, rot, RtAspect, layer))
                return;
        }

        // Cache miss: a deferred layout runs now, before rasterization.
        if (layoutDeferred)
        {
            // On a miss, deferred layout runs now, and the version and content key are refreshed
            // from it.
            var deferredLayoutStart = Stopwatch.GetTimestamp();
            renderer.UpdateLayout(renderContext);
            _frameLayoutTicks += Stopwatch.GetTimestamp() - deferredLayoutStart;
            renderVersion = renderer.RenderVersion;
            contentKey = renderer.GetContentKey(ref renderContext);
        }

        if (!prepareOnly)
            _frameActivity = true;
        _frameCanvasMisses++;
        var rasterStart = Stopwatch.GetTimestamp();
        // Each raster gets a new publication number. The checked increment throws rather than
        // wrap.
        var publication = checked(++_canvasPublication);
        // Raster offset is the left/top overflow minus the viewport crop offset.
        var rasterOffsetX = overflow.Left - viewportOffsetX;
        var rasterOffsetY = overflow.Top - viewportOffsetY;
        // GPU image raster is tried first, then GPU SVG raster when enabled. When both decline,
        // the Skia CPU path runs.
        if (!DisableGpuImageRasterization
            && renderer is ImageCanvasRenderer gpuImageRenderer
            && ((gpuImageRenderer.TryGetGpuRaster(out gpuRaster) && _device.RasterizeImageToCache(
                    item.Id, publication, in gpuRaster,
                    surfW, surfH, drawScaleX, drawScaleY,
                    rasterOffsetX, rasterOffsetY))
                || (EnableGpuSvgRasterization && _device.RasterizeSvgToCache(
                    item.Id, publication, gpuImageRenderer,
                    surfW, surfH, drawScaleX, drawScaleY,
                    rasterOffsetX, rasterOffsetY,
                    renderContext))))
        {
            GpuImageRasterCount++;
            _frameMissRasterTicks += Stopwatch.GetTimestamp() - rasterStart;
            var gpuSrv = _device.GetCachedSourceSrv(
                item.Id, out var gpuTexScaleX, out var gpuTexScaleY, layer);
            // During preparation the GPU raster already filled the cache, so no draw follows.
            var gpuFilterApplied = prepareOnly || (useFilterChain
                && gpuSrv is not null
                && TryApplyFilterChain(item, gpuSrv, surfW, surfH, gpuTexScaleX, gpuTexScaleY,
                    dx, dy, dw, dh, opacity, rot, false,
                    new GpuFilterChain.SourcePublication(
                        renderer, publication, 0, GpuFilterChain.SourceKind.Canvas)));
            if (!gpuFilterApplied)
                _device.DrawCachedSource(
                    item.Id, dx, dy, dw, dh, opacity, rot, RtAspect, layer);
        }
        else
        {
            // The scratch surface is sized for the raster. It is cleared to transparent, clipped
            // to its bounds and scaled before drawing.
            var surface = _canvasScratch.Acquire(surfW, surfH, _width, _height);
            var canvas = surface.Canvas;
            var canvasSave = canvas.Save();
            try
            {
                canvas.ClipRect(SKRect.Create(surfW, surfH), SKClipOperation.Intersect);
                canvas.Clear(SKColors.Transparent);
                canvas.Scale(drawScaleX, drawScaleY);
                if (overflow.Left > 0f || overflow.Top > 0f
                    || viewportOffsetX > 0f || viewportOffsetY > 0f)
                    canvas.Translate(rasterOffsetX, rasterOffsetY);

                if (renderer is StrokeCanvasRenderer stroke)
                    stroke.DrawOnCanvas(canvas, 1f, sourceBounds.X, sourceBounds.Y, renderContext);
                else
                    renderer.DrawOnCanvas(canvas, 1f, renderContext);
            }
            finally
            {
                canvas.RestoreToCount(canvasSave);
            }

            // Flushed before the pixels are peeked, so the upload sees finished drawing.
            surface.Flush();
            var uploadStart = Stopwatch.GetTimestamp();
            _frameMissRasterTicks += uploadStart - rasterStart;
            using var pixmap = surface.PeekPixels();
            if (pixmap is not null)
            {
                var pixels = pixmap.GetPixels();
                var upload = D3D11CpuUploadSource.FromSkiaPixels(
                    pixmap.Info, pixels, pixmap.RowBytes, surfW, surfH);
                // Preparation uploads without drawing. The filter path uploads and then filters.
                // The plain path uploads and draws in one call.
                if (prepareOnly)
                {
                    _device.UploadSourceForFilter(
                        item.Id, publication, in upload, out _, out _, layer);
                }
                else if (useFilterChain)
                {
                    var filterSrv = _device.UploadSourceForFilter(
                        item.Id, publication, in upload,
                        out var uploadScaleX, out var uploadScaleY, layer);
                    if (filterSrv is null
                        || !TryApplyFilterChain(item, filterSrv, surfW, surfH, uploadScaleX, uploadScaleY,
                            dx, dy, dw, dh, opacity, rot, false,
                            new GpuFilterChain.SourcePublication(
                                renderer, publication, 0, GpuFilterChain.SourceKind.Canvas)))
                    {
                        _device.DrawCachedSource(
                            item.Id, dx, dy, dw, dh, opacity, rot, RtAspect, layer);
                    }
                }
                else
                {
                    _device.UploadAndCacheSource(
                        item.Id, publication, in upload,
                        dx, dy, dw, dh, opacity, rot, RtAspect, layer);
                }
            }
            _frameMissUploadTicks += Stopwatch.GetTimestamp() - uploadStart;
        }

        // The entry is written on every miss path, reusing the previous owner slot, so the next
        // frame can hit.
        _canvasCache[sourceKey] = new CanvasItemCacheEntry
        {
            Owner = CanvasContentOwner.Capture(renderer, ref cachedSource.Owner),
            ContentKey = contentKey,
            PublicationVersion = publication,
            SurfW = surfW,
            SurfH = surfH,
            ContentOffsetX = viewportOffsetX,
            ContentOffsetY = viewportOffsetY,
            RenderVersion = renderVersion,
            HasReusableTextLayout = textRenderer is not null && !contentAnimated && !boundsAnimated,
            TextLayoutSize = layoutSize,
            TextOverflowInsets = overflowInsets,
            DrawScaleX = drawScaleX,
            DrawScaleY = drawScaleY,
            OriginX = originX,
            OriginY = originY,
            OverflowLeft = overflow.Left,
            OverflowTop = overflow.Top
        };
    }

    /// <summary>
    /// Applies the item's GPU filter chain (cached per source publication when one is given)
    /// and draws the output texture once over the destination rect. Returns false when the
    /// chain produced no output; the caller then draws the unfiltered source.
    /// </summary>
    private bool TryApplyFilterChain(
        SceneItem item, ID3D11ShaderResourceView baseSrv, int srcW, int srcH,
        float texScaleX, float texScaleY,
        float dx, float dy, float dw, float dh, float opacity, float rot,
        bool linearHdr = false, GpuFilterChain.SourcePublication source = default)
    {
        // With a publication owner, the filter result is cached per item and source version.
        // Without one the chain runs fresh each time.
        var output = source.Owner is not null
            ? _filterChain.ApplyCachedChain(item.Id, in source, baseSrv, srcW, srcH,
                texScaleX, texScaleY, item.Filters, linearHdr)
            : _filterChain.ApplyChain(baseSrv, srcW, srcH,
                texScaleX, texScaleY, item.Filters, linearHdr);
        // Null output returns false, and the caller draws the unfiltered source.
        if (output is null) return false;

        _device.BlitCameraFilteredSrv(output,
            dx, dy, dw, dh, opacity, rot, RtAspect, linearHdr);
        return true;
    }

    private void RenderCamera(SceneItem item, float dx, float dy, float dw, float dh, float opacity, float rot,
        float sourceRotation)
    {
        var backendLease = default(CameraFrameReadLease);
        var maskLease = default(AiMaskReadLease);
        var provider = (CameraFrameProvider)item.Video!;
        var filterActivation = provider.FilterActivation;
        // State is created on first use for each camera item id.
        if (!_cameraItemState.TryGetValue(item.Id, out var state))
        {
            state = new CameraItemState();
            _cameraItemState[item.Id] = state;
        }
        var activationChanged = state.PresentedActivation != filterActivation;
        var filterConfigurationVersion = provider.FilterConfigurationVersion;
        // A new activation whose configuration version is negative returns before the try, so the
        // frame is neither marked incomplete nor counts a camera draw.
        if (activationChanged && filterConfigurationVersion < 0) return;
        var deviceKey = provider.SharedSourceKey;
        // Binding of the current GPU device. It keys both the device-frame lease and the read
        // retirement owner.
        var current = GpuDeviceProvider.Current;
        var binding = new CameraD3D11DeviceBinding(
            current.DevicePointer, current.ContextPointer,
            current.AdapterLuid, current.Epoch);
        var acquiredD3D11Lease = default(CameraD3D11FrameReadLease);
        var readReservation = default(CameraGpuReadReservation);
        var readAdmitted = false;
        var presented = false;
        var rejectedByCamera = false;
        var incompleteOnlyFromBackpressure = false;
        CameraBackgroundSnapshot? cameraBackground = null;
        var usedD3D11DeviceFrame = false;
        long frameVersion;
        bool isFullRange, isBt709;
        int width, height;
        VideoRotation frameRotation;
        CameraFrameTiming frameTiming;
        CameraGpuPathTelemetry frameTelemetry;
        var traceIdentity = default(CameraFrameTraceIdentity);
        try
        {
            // A device frame shared on the compositor's GPU is preferred. Otherwise a CPU frame is
            // uploaded.
            usedD3D11DeviceFrame = provider.TryAcquireD3D11Frame(ref binding, out acquiredD3D11Lease);
            if (usedD3D11DeviceFrame)
                deviceKey = acquiredD3D11Lease.SharedSourceKey;
            if (usedD3D11DeviceFrame)
            {
                var leaseAccess = acquiredD3D11Lease.Frame;
                var hardwareTrace = Stopwatch.GetTimestamp();
                frameVersion = leaseAccess.FrameVersion;
                isFullRange = leaseAccess.IsFullRange;
                isBt709 = leaseAccess.IsBt709;
                width = leaseAccess.Width;
                height = leaseAccess.Height;
                frameRotation = leaseAccess.Rotation;
                frameTiming = leaseAccess.Timing;
                frameTelemetry = acquiredD3D11Lease.Telemetry;
                // The retirement owner follows the device binding. A new device disposes the old
                // owner and starts a fresh one.
                if (_cameraGpuReads is null || _cameraGpuReadBinding != binding)
                {
                    _cameraGpuReads?.Dispose();
                    _cameraGpuReads = null;
                    _cameraGpuReads = new CameraGpuReadRetirement(in binding);
                    _cameraGpuReadBinding = binding;
                }
                // Read admission is bounded. Only a query-capacity rejection counts as pure
                // backpressure, which allows the retained program frame to replace this one.
                if (!_cameraGpuReads.TryBegin(in leaseAccess, out readReservation))
                {
                    var backpressureSnapshot = _cameraGpuReads.Snapshot;
                    incompleteOnlyFromBackpressure = backpressureSnapshot.LastRejection
                        == CameraGpuReadRejection.QueryCapacity;
                    return; // Bounded camera read backpressure: see HeldCameraProgramFrames.
                }
                // Once admitted, the read is submitted in the finally whatever happens next.
                readAdmitted = true;
                if (!_cameraFilter.BindD3D11DeviceFrame(
                        deviceKey, frameVersion, _cameraFrameStamp, in leaseAccess, in binding))
                    return;
                var leaseIdentity = leaseAccess.Identity;
                traceIdentity = new CameraFrameTraceIdentity(
                    leaseAccess.FrameVersion, leaseIdentity.OwnerGeneration, leaseIdentity.ResourceGeneration,
                    leaseIdentity.LeaseToken, leaseAccess.NativeOwnerPointer.ToInt64(),
                    leaseAccess.TexturePointer.ToInt64(),
                    leaseAccess.ArraySlice, leaseAccess.DecoderGeneration, leaseAccess.DeviceEpoch,
                    hardwareTrace, Stopwatch.GetTimestamp())
                {
                    AdmissionSlot = leaseIdentity.AdmissionSlot
                };
            }
            else
            {
                if (!provider.TryAcquireCameraFrame(out backendLease))
                {
                    // A provider reporting its frame unavailable counts as a camera rejection, not
                    // an incomplete frame.
                    rejectedByCamera = provider.IsFrameUnavailable;
                    return;
                }
                var backendLeaseAccess = backendLease.Frame;
                var backendTrace = Stopwatch.GetTimestamp();
                var backendIdentity = backendLease.TraceIdentity;
                frameVersion = backendLease.FrameVersion;
                isFullRange = backendLease.IsFullRange;
                isBt709 = backendLease.IsBt709;
                width = backendLeaseAccess.Width;
                height = backendLeaseAccess.Height;
                frameRotation = backendLease.Rotation;
                frameTiming = backendLease.Timing;
                frameTelemetry = backendLease.Telemetry;
                try
                {
                    // A missing data pointer ends the pass unpresented. The backend lease is still
                    // disposed in the inner finally.
                    if (backendLeaseAccess.DataPointer == IntPtr.Zero) return;
                    _cameraFilter.SetDeviceTelemetry(deviceKey, frameTelemetry);
                    if (!_cameraFilter.UploadDeviceFrame(
                            deviceKey, frameVersion, _cameraFrameStamp,
                            backendLeaseAccess.DataPointer,
                            backendLeaseAccess.Width, backendLeaseAccess.Height,
                            backendLeaseAccess.Stride,
                            backendLeaseAccess.SurfaceDescriptor))
                        return;
                    traceIdentity = new CameraFrameTraceIdentity(
                        frameVersion, backendIdentity.OwnerGeneration,
                        backendIdentity.ResourceGeneration, backendIdentity.LeaseToken,
                        0, 0, -1, 0, 0, backendTrace, Stopwatch.GetTimestamp())
                    {
                        AdmissionSlot = backendIdentity.ResourceSlot
                    };
                }
                finally
                {
                    backendLease.Dispose();
                }
            }
            // Stretch uses the frame's visible size after rotation, so a 90-degree rotated
            // 1920x1080 frame fits as 1080x1920.
            var (frmW, frmH) = VideoRotations.VisibleSize(frameRotation, width, height);
            ApplyCameraMediaStretch(item, frmW, frmH, sourceRotation, ref dx, ref dy, ref dw, ref dh);
            // When the item moved to another device key, the old shared frame is revoked only if
            // no other camera item still uses it.
            if (!string.IsNullOrEmpty(state.DeviceKey)
                && !string.Equals(state.DeviceKey, deviceKey, StringComparison.Ordinal)
                && !IsCameraDeviceUsedByAnotherItem(state.DeviceKey, item.Id))
            {
                _cameraFilter.RevokeD3D11DeviceFrame(state.DeviceKey);
                state.HasD3D11DeviceFrame = false;
            }
            state.DeviceKey = deviceKey;
            state.HasD3D11DeviceFrame = usedD3D11DeviceFrame;
            // The stamp marks this item as drawing a device frame in this frame, so the frame
            // survives RevokeUnusedD3D11CameraFrames.
            state.LastD3D11RenderStamp = usedD3D11DeviceFrame ? _cameraFrameStamp : 0;

            var p = provider.FilterParams;
            _cameraFilter.ProcessDeviceGpuDenoise(
                deviceKey, frameVersion, _cameraFrameStamp, width, height,
                isFullRange, isBt709, frameRotation,
                provider.GpuD3D11CameraDenoiseProcessor);
            // Defaults used when there is no background snapshot. A removal or green-screen mode
            // whose material failed to upload falls back to the same mode value with full alpha.
            float bgMode = 2, bgBlur = 0, bgR = 0, bgG = 0, bgB = 0, bgA = 1;
            if (provider.TryGetCameraBackground(out cameraBackground)
                && cameraBackground is { } cameraBackgroundSnapshot)
            {
                var materialUploaded = _cameraFilter.UploadCameraBackground(
                    cameraBackgroundSnapshot);
                var materialMode = cameraBackgroundSnapshot.Mode;
                var lockMode = materialMode is CameraBackgroundMode.RemoveBackgroundBlur
                    or CameraBackgroundMode.GreenScreen;
                bgMode = lockMode && !materialUploaded
                    ? 2
                    : cameraBackgroundSnapshot.Mode == CameraBackgroundMode.GreenScreen
                        ? 3
                        : (int)cameraBackgroundSnapshot.Mode;
                bgBlur = cameraBackgroundSnapshot.BlurStrength;
                bgR = cameraBackgroundSnapshot.ColorR / 255f;
                bgG = cameraBackgroundSnapshot.ColorG / 255f;
                bgB = cameraBackgroundSnapshot.ColorB / 255f;
                bgA = lockMode && !materialUploaded ? 1f : cameraBackgroundSnapshot.ColorA / 255f;
            }

            var lut = provider.CurrentLutData;
            var lutEnabled = p.LutEnabled && lut is { RawRgba.Length: > 0 };
            // A LUT is uploaded pinned only when it is a new object. A failed upload disables the
            // LUT for this frame and keeps the old reference, so it is retried next frame.
            if (lutEnabled && !ReferenceEquals(lut, state.LastUploadedLut))
            {
                var h = GCHandle.Alloc(lut!.RawRgba, GCHandleType.Pinned);
                try
                {
                    lutEnabled = _cameraFilter.UploadLutTexture(item.Id, h.AddrOfPinnedObject(), lut.ImgWidth, lut.ImgHeight);
                }
                finally
                {
                    h.Free();
                }
                if (lutEnabled)
                    state.LastUploadedLut = lut;
            }

            var mask = provider.CurrentMaskData;
            var maskEnabled = p.MaskEnabled && mask is { RawRgba.Length: > 0 };
            // Masks follow the same rule as LUTs: upload on a new object, disable and retry on
            // failure.
            if (maskEnabled && !ReferenceEquals(mask, state.LastUploadedMask))
            {
                var h = GCHandle.Alloc(mask!.RawRgba, GCHandleType.Pinned);
                try
                {
                    maskEnabled = _cameraFilter.UploadMaskTexture(item.Id, h.AddrOfPinnedObject(), mask.Width, mask.Height);
                }
                finally
                {
                    h.Free();
                }
                if (maskEnabled)
                    state.LastUploadedMask = mask;
            }

            var aiEnabled = false;
            float aiTexSizeX = 0, aiTexSizeY = 0, aiThreshold = 0, aiEdgeSharpness = 0;
            var aiMaskRotation = VideoRotation.Rotate0;

            var gpuAiMaskProcessor = provider.GpuD3D11AiMaskProcessor;
            // A GPU AI mask processor takes precedence. Otherwise a CPU mask lease is tried.
            if (gpuAiMaskProcessor is not null)
            {
                var auxiliaryResult = _cameraFilter.ProcessDeviceGpuAiMask(
                    deviceKey, frameVersion, _cameraFrameStamp, width, height,
                    isFullRange, isBt709, frameRotation, gpuAiMaskProcessor);
                state.LastGpuAiMaskDiagnostic = auxiliaryResult.Diagnostic;
                state.LastGpuAiMaskNativeStatus = auxiliaryResult.NativeStatus;
                // A GPU mask is used only when computed from this frame or an earlier one.
                if (auxiliaryResult.HasMask && CanUseAiMaskForFrame(
                        auxiliaryResult.SourceFrameVersion, frameVersion))
                {
                    aiEnabled = true;
                    aiTexSizeX = auxiliaryResult.Width;
                    aiTexSizeY = auxiliaryResult.Height;
                    var aiSettings = auxiliaryResult.Settings;
                    aiThreshold = aiSettings.MaskThreshold;
                    aiEdgeSharpness = aiSettings.EdgeSharpness;
                    aiMaskRotation = auxiliaryResult.Rotation;
                }
            }
            else if (provider.TryAcquireAiMask(out maskLease))
            {
                try
                {
                    var aiMask = maskLease.Data;
                    // A CPU mask is valid only when it has pixels, positive dimensions and enough
                    // pixels for width times height, computed in 64 bits.
                    var validMask = aiMask.MaskPixels is { Length: > 0 }
                        && aiMask.MaskWidth > 0 && aiMask.MaskHeight > 0
                        && (long)aiMask.MaskWidth * aiMask.MaskHeight <= aiMask.MaskPixels.Length;
                    // A valid, usable mask is uploaded and remembered for reuse.
                    if (validMask
                        && CanUseAiMaskForFrame(aiMask.SourceFrameVersion, frameVersion))
                    {
                        aiEnabled = true;
                        _cameraFilter.UploadDeviceAiMask(
                            deviceKey, aiMask.MaskVersion, aiMask.MaskPixels,
                            aiMask.MaskWidth, aiMask.MaskHeight);
                        aiTexSizeX = aiMask.MaskWidth;
                        aiTexSizeY = aiMask.MaskHeight;
                        aiThreshold = aiMask.MaskThreshold;
                        aiEdgeSharpness = aiMask.EdgeSharpness;
                        aiMaskRotation = aiMask.Rotation;
                        state.LastAiMaskDeviceKey = deviceKey;
                        state.LastAiMaskSourceFrameVersion = aiMask.SourceFrameVersion;
                        state.HasLastAiMask = true;
                        state.LastAiMaskTexSizeX = aiTexSizeX;
                        state.LastAiMaskTexSizeY = aiTexSizeY;
                        state.LastAiMaskThreshold = aiThreshold;
                        state.LastAiEdgeSharpness = aiEdgeSharpness;
                        state.LastAiMaskRotation = aiMaskRotation;
                    }
                    else if (validMask && state.HasLastAiMask
                        && string.Equals(state.LastAiMaskDeviceKey, deviceKey, StringComparison.Ordinal)
                        && CanUseAiMaskForFrame(state.LastAiMaskSourceFrameVersion, frameVersion))
                    {
                        aiEnabled = true;
                        aiTexSizeX = state.LastAiMaskTexSizeX;
                        aiTexSizeY = state.LastAiMaskTexSizeY;
                        aiThreshold = state.LastAiMaskThreshold;
                        aiEdgeSharpness = state.LastAiEdgeSharpness;
                        aiMaskRotation = state.LastAiMaskRotation;
                    }
                }
                finally
                {
                    maskLease.Dispose();
                }
            }

            var autoFrameCrop = provider.AutoFrameCrop;
            // The camera is rejected, not failed, when the activation changed during the pass, or
            // when a newly activated filter is not ready yet: AI mask, auto-frame, denoise, LUT or
            // mask, or a changed configuration version.
            if (provider.FilterActivation != filterActivation
                || (activationChanged && (
                    ((p.AiBackgroundRemovalEnabled || p.AutoFrameEnabled) && !aiEnabled)
                    || (p.AutoFrameEnabled
                        && !CameraAutoFrameMapping.IsReady(
                            ref autoFrameCrop, frameVersion, frameRotation))
                    || (p.AiDenoiseEnabled
                        && !_cameraFilter.HasDeviceGpuDenoise(deviceKey, frameVersion))
                    || (p.LutEnabled && !lutEnabled)
                    || (p.MaskEnabled && !maskEnabled)
                    || provider.FilterConfigurationVersion != filterConfigurationVersion)))
            {
                rejectedByCamera = true;
                return;
            }
            p = CameraAutoFrameMapping.Apply(
                ref p, ref autoFrameCrop, frameVersion, frameRotation);

            // Color correction coefficients are recomputed only when one of the ten inputs differs
            // from the cached values.
            if (state.LastCcBrightness != p.Brightness || state.LastCcContrast != p.Contrast || state.LastCcSaturation != p.Saturation ||
                state.LastCcGamma != p.Gamma || state.LastCcHueShift != p.HueShift ||
                state.LastCcWbTemp != p.WbTemperature || state.LastCcWbTint != p.WbTint ||
                state.LastCcRedBalance != p.RedChannelBalance ||
                state.LastCcGreenBalance != p.GreenChannelBalance ||
                state.LastCcBlueBalance != p.BlueChannelBalance)
            {
                state.LastCc = ObsColorCorrection.FromCallaVia(
                    p.Brightness, p.Contrast, p.Saturation, p.Gamma, p.HueShift,
                    p.WbTemperature, p.WbTint, p.RedChannelBalance, p.GreenChannelBalance, p.BlueChannelBalance);
                state.LastCcBrightness = p.Brightness; state.LastCcContrast = p.Contrast;
                state.LastCcSaturation = p.Saturation; state.LastCcGamma = p.Gamma; state.LastCcHueShift = p.HueShift;
                state.LastCcWbTemp = p.WbTemperature; state.LastCcWbTint = p.WbTint;
                state.LastCcRedBalance = p.RedChannelBalance;
                state.LastCcGreenBalance = p.GreenChannelBalance;
                state.LastCcBlueBalance = p.BlueChannelBalance;
            }
            var cc = state.LastCc;
            // Per-draw shader constants. The chroma key colour is converted to Cb and Cr with
            // fixed matrix coefficients plus a mid-range offset.
            var constants = new CameraFilterConstants
            {
                CcOn = p.HasColorCorrection ? 1f : 0f,
                CcGamma = cc.GammaExp,
                CcR0 = cc.R0, CcR1 = cc.R1, CcR2 = cc.R2, CcR3 = cc.R3,
                CcG0 = cc.G0, CcG1 = cc.G1, CcG2 = cc.G2, CcG3 = cc.G3,
                CcB0 = cc.B0, CcB1 = cc.B1, CcB2 = cc.B2, CcB3 = cc.B3,
                SharpAmount = p.Sharpness,
                FlipH = p.FlipH ? 0f : 1f,
                FlipV = p.FlipV ? 1f : 0f,
                ChromakeyOn = p.ChromakeyEnabled ? 1f : 0f,
                KeyCb = p.ChromakeyEnabled
                    ? -0.1006440f * p.ChromakeyR - 0.3385720f * p.ChromakeyG + 0.4392160f * p.ChromakeyB + 0.501961f
                    : 0f,
                KeyCr = p.ChromakeyEnabled
                    ? 0.4392160f * p.ChromakeyR - 0.3989420f * p.ChromakeyG - 0.0402740f * p.ChromakeyB + 0.501961f
                    : 0f,
                Similarity = p.ChromakeySimilarity,
                Smoothness = p.ChromakeySmoothness,
                SpillReduction = p.ChromakeySpill,
                ColorKeyOn = p.ColorKeyEnabled ? 1f : 0f,
                ColorKeyR = p.ColorKeyR, ColorKeyG = p.ColorKeyG, ColorKeyB = p.ColorKeyB,
                ColorKeySimilarity = p.ColorKeySimilarity, ColorKeySmoothness = p.ColorKeySmoothness,
                LumaKeyOn = p.LumaKeyEnabled ? 1f : 0f,
                LumaMin = p.LumaKeyMin, LumaMax = p.LumaKeyMax,
                LumaMinSmooth = p.LumaKeyMinSmooth, LumaMaxSmooth = p.LumaKeyMaxSmooth,
                IsFullRange = isFullRange ? 1f : 0f,
                IsBt709 = isBt709 ? 1f : 0f,
                VideoSizeX = width, VideoSizeY = height,
                Rotation = (int)frameRotation,
                AiMaskRotation = (int)aiMaskRotation,
                AutoFrameOn = p.AutoFrameEnabled ? 1f : 0f,
                AutoFrameX = p.AutoFrameX, AutoFrameY = p.AutoFrameY,
                AutoFrameScale = p.AutoFrameScale,
                InputBgraOn = p.AiDenoiseEnabled
                    && _cameraFilter.HasDeviceGpuDenoise(deviceKey, frameVersion)
                    ? 1f : 0f,
                DenoiseOn = p.DenoiseEnabled ? 1f : 0f,
                DenoiseSigma = p.DenoiseSigma, DenoiseThreshold = p.DenoiseThreshold,
                LutOn = lutEnabled ? 1f : 0f,
                LutAmount = p.LutAmount, LutSize = p.LutSize,
                LutTilesX = p.LutTilesX, LutTilesY = p.LutTilesY,
                MaskOn = maskEnabled ? 1f : 0f,
                MaskOpacity = p.MaskOpacity,
                MaskRectX = p.MaskX, MaskRectY = p.MaskY, MaskRectW = p.MaskW, MaskRectH = p.MaskH,
                MaskTexSizeX = p.MaskTexW, MaskTexSizeY = p.MaskTexH,
                AiOn = aiEnabled && p.AiBackgroundRemovalEnabled ? 1f : 0f,
                AiMaskTexSizeX = aiTexSizeX,
                AiMaskTexSizeY = aiTexSizeY,
                AiMaskThreshold = aiThreshold, AiEdgeSharpness = aiEdgeSharpness,
                BackgroundMode = bgMode,
                BackgroundBlurStrength = bgBlur,
                BackgroundColorR = bgR, BackgroundColorG = bgG, BackgroundColorB = bgB, BackgroundColorA = bgA,
            };

            var hasFilters = GpuFilterChain.HasApplicableFilters(item.Filters);
            // An intermediate texture is needed for item filters, denoised BGRA input or any
            // active camera filter. Otherwise a device frame can be drawn directly.
            var usesIntermediate = hasFilters || constants.InputBgraOn > 0f
                || RequiresCameraIntermediate(in p, lutEnabled, maskEnabled,
                    aiEnabled, gpuAiMaskProcessor is not null);
            if (usedD3D11DeviceFrame && !usesIntermediate)
            {
                // The activation is checked again right before presenting, so a change during
                // processing rejects the frame.
                if (provider.FilterActivation != filterActivation
                    || (activationChanged && provider.FilterConfigurationVersion != filterConfigurationVersion))
                {
                    rejectedByCamera = true;
                    return;
                }
                var direct = _cameraFilter.DrawD3D11DeviceFrameDirect(
                    deviceKey, in constants,
                    dx, dy, dw, dh, opacity, rot, RtAspect);
                // A failed direct draw falls through to the intermediate path.
                if (direct)
                {
                    presented = true;
                    AddCameraTiming(frameTelemetry, in frameTiming, traceIdentity);
                    return;
                }
            }

            var preview = _cameraFilter.RenderElementCanon(
                deviceKey, item.Id, in constants, frmW, frmH);
            // No intermediate output ends the pass unpresented, which makes the frame incomplete.
            if (preview is null) return;
            if (provider.FilterActivation != filterActivation
                || (activationChanged
                    && provider.FilterConfigurationVersion != filterConfigurationVersion))
            {
                rejectedByCamera = true;
                return;
            }

            // Item filters draw the intermediate texture. When the chain yields nothing, the
            // intermediate is blitted unfiltered.
            if (hasFilters
                && TryApplyFilterChain(item, preview, frmW, frmH, 1f, 1f, dx, dy, dw, dh, opacity, rot))
            {
                presented = true;
                AddCameraTiming(frameTelemetry, in frameTiming, traceIdentity);
                return;
            }
            _device.BlitCameraFilteredSrv(preview, dx, dy, dw, dh, opacity, rot, RtAspect, false);
            presented = true;
            AddCameraTiming(frameTelemetry, in frameTiming, traceIdentity);
        }
        finally
        {
            // An unpresented camera marks the frame incomplete; only pure read backpressure
            // allows the retained program frame to stand in for it.
            if (!presented && !rejectedByCamera)
            {
                // An unpresented camera makes the frame incomplete, and any non-backpressure cause
                // clears the backpressure flag.
                _cameraRenderIncomplete = true;
                _cameraIncompleteOnlyFromBackpressure &= incompleteOnlyFromBackpressure;
            }
            else if (presented)
            {
                // Presenting records the activation as presented and counts the camera for this
                // frame.
                state.PresentedActivation = filterActivation;
                _cameraDrawCount++;
            }
            // The admitted read is submitted before the device lease is released, on every path
            // out of the pass.
            if (readAdmitted) _cameraGpuReads!.Submit(in readReservation);
            if (usedD3D11DeviceFrame) acquiredD3D11Lease.Dispose();
        }
    }

    /// <summary>
    /// True when any filter needs the processed intermediate, or when a GPU AI processor is
    /// attached even without a mask yet.
    /// </summary>
    private static bool RequiresCameraIntermediate(
        in GpuFilterParams parameters, bool lutReady, bool maskReady,
        bool aiMaskReady, bool hasGpuAiProcessor) =>
        parameters.HasColorCorrection || parameters.Sharpness != 0
        || parameters.ChromakeyEnabled || parameters.ColorKeyEnabled
        || parameters.LumaKeyEnabled || parameters.DenoiseEnabled
        || lutReady || maskReady || aiMaskReady || hasGpuAiProcessor;

    private bool IsCameraDeviceUsedByAnotherItem(string deviceKey, int excludedItemId)
    {
        // Linear scan over all camera states, skipping the item being changed. Keys are compared
        // ordinally.
        foreach (var (id, state) in _cameraItemState)
        {
            if (id == excludedItemId) continue;
            if (string.Equals(state.DeviceKey, deviceKey, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Revokes device camera frames that no item drew in the current frame. A frame shared
    /// with an item drawn in this frame stays bound.
    /// </summary>
    private void RevokeUnusedD3D11CameraFrames()
    {
        // A device frame not drawn this frame is revoked unless another item drew the same key in
        // this frame. Then every state naming that key is cleared.
        foreach (var item in _cameraItemState.Values)
        {
            var deviceKey = item.DeviceKey;
            if (!item.HasD3D11DeviceFrame || string.IsNullOrEmpty(deviceKey)
                || item.LastD3D11RenderStamp == _cameraFrameStamp) continue;
            var keepSharedFrame = false;
            foreach (var live in _cameraItemState.Values)
            {
                if (live.HasD3D11DeviceFrame && live.LastD3D11RenderStamp == _cameraFrameStamp
                    && string.Equals(live.DeviceKey, deviceKey, StringComparison.Ordinal))
                {
                    keepSharedFrame = true;
                    break;
                }
            }
            if (keepSharedFrame) continue;
            _cameraFilter.RevokeD3D11DeviceFrame(deviceKey);
            // Clear every state that still names this shared key.
            foreach (var staleItem in _cameraItemState.Values)
            {
                if (!string.Equals(staleItem.DeviceKey, deviceKey, StringComparison.Ordinal)) continue;
                staleItem.HasD3D11DeviceFrame = false;
                staleItem.LastD3D11RenderStamp = 0;
            }
        }
    }

    /// <summary>
    /// An AI mask may be used only for a frame at or after the frame it was computed from.
    /// </summary>
    private static bool CanUseAiMaskForFrame(long maskSourceFrameVersion, long renderedFrameVersion)
        => maskSourceFrameVersion > 0 && renderedFrameVersion > 0
            && maskSourceFrameVersion <= renderedFrameVersion;

    private void ApplyMediaStretch(SceneItem item, int srcW, int srcH, ref float dx, ref float dy, ref float dw, ref float dh)
    {
        // Non-positive source or destination sizes leave the destination unchanged.
        if (srcW <= 0 || srcH <= 0 || dw <= 0 || dh <= 0) return;
        // Normalized values go back to base units, the stretch rectangle is computed there, then
        // normalized again. For example dx 0.5 on base 1920 becomes 960.
        var boundsX = (double)dx * _baseWidth;
        var boundsY = (double)dy * _baseHeight;
        var boundsW = (double)dw * _baseWidth;
        var boundsH = (double)dh * _baseHeight;

        var (newX, newY, newW, newH) = MediaStretch.ComputeContentRect(
            boundsX, boundsY, boundsW, boundsH, srcW, srcH, item.Stretch);

        dx = (float)(newX / _baseWidth);
        dy = (float)(newY / _baseHeight);
        dw = (float)(newW / _baseWidth);
        dh = (float)(newH / _baseHeight);
    }

    /// <summary>
    /// Fits the camera frame into the item's destination in render-target pixels, taking the
    /// item rotation into account.
    /// </summary>
    private void ApplyCameraMediaStretch(SceneItem item, int srcW, int srcH, float rotation, ref float dx, ref float dy, ref float dw, ref float dh)
    {
        // Cameras are fitted in render-target pixels rather than base units, with the item
        // rotation passed to the stretch math.
        if (srcW <= 0 || srcH <= 0 || dw <= 0 || dh <= 0) return;
        var (x, y, w, h) = ComputeCameraDestinationBeforeRotation(
            dx * _width, dy * _height, dw * _width, dh * _height,
            srcW, srcH, item.Stretch, rotation);
        dx = (float)(x / _width);
        dy = (float)(y / _height);
        dw = (float)(w / _width);
        dh = (float)(h / _height);
    }

    internal static (double x, double y, double width, double height)
        ComputeCameraDestinationBeforeRotation(
            double bx, double by, double bw, double bh, int srcW, int srcH,
            int stretch, float rotation)
        => MediaStretch.ComputeCameraContentRect(
            bx, by, bw, bh, srcW, srcH, stretch, rotation);

    private void SetVideoFilterParams(VideoSurfaceDescriptor surfaceDescriptor, int frameWidth, int frameHeight)
    {
        // Video draws start from default constants with only the range, matrix and frame size set
        // from the surface.
        var p = CameraFilterConstants.Default;
        p.IsFullRange = surfaceDescriptor.Color.Range == VideoColorRange.Full ? 1f : 0f;
        p.IsBt709 = surfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709 ? 1f : 0f;
        p.VideoSizeX = frameWidth;
        p.VideoSizeY = frameHeight;
        _device.SetFilterParams(p);
    }

    /// <summary>
    /// Drops the item's retained canvas raster, if any, from both caches.
    /// </summary>
    private void InvalidateCanvasSource(int itemId)
    {
        // The device texture is removed only when the canvas cache actually had an entry for this
        // item.
        if (_canvasCache.Remove(new SourceTextureKey(itemId, SourceTextureLayer.Primary)))
            _device.RemoveCachedSource(new SourceTextureKey(itemId, SourceTextureLayer.Primary));
    }

    private void RenderVideoNv12(SceneItem item, float dx, float dy, float dw, float dh, float opacity, float rot)
    {
        var videoProvider = (VideoFrameProvider)item.Video!;
        // Tracking the provider first means a provider swap drops the stale texture before
        // anything is read.
        TrackGenericSourceOwner(item.Id, videoProvider);
        var hasFilterChain = GpuFilterChain.HasApplicableFilters(item.Filters);
        var frame = default(FrameData);
        // No frame means nothing is drawn, and any retained canvas raster is kept.
        if (!videoProvider.TryGetFrame(out frame)) return;
        // Once a frame exists, any canvas raster left from an earlier source is dropped.
        InvalidateCanvasSource(item.Id);
        nint texturePointer = 0;
        int subresourceIndex = 0, texWidth = 0, texHeight = 0;
        long surfaceVersion = 0, frameVersion = 0;
        var biPlanarView = default(D3D11BiPlanarPlaneViewDescriptor);
        var surfaceDescriptor = default(VideoSurfaceDescriptor);
        var toneMap = default(HdrToneMapParameters);
        // A D3D11 texture frame is drawn from inside a guarded read that is always exited in the
        // finally, and this path never falls back to CPU.
        if (frame.Format == FrameFormat.Direct3D11Texture
            && videoProvider.TryEnterD3D11Read(
                out texturePointer, out subresourceIndex, out texWidth, out texHeight,
                out surfaceVersion, out biPlanarView, out surfaceDescriptor,
                out toneMap, out frameVersion))
        {
            try
            {
                ApplyMediaStretch(item, texWidth, texHeight, ref dx, ref dy, ref dw, ref dh);
                SetVideoFilterParams(surfaceDescriptor, texWidth, texHeight);
                if (hasFilterChain)
                {
                    // Tone mapping for filtered HDR applies only when the scene outputs HDR10 and
                    // the source is P010.
                    var srcToneHdr10Filtered = _device.SceneHdr10Output != null
                        && surfaceDescriptor.PixelFormat == VideoPixelFormat.P010;
                    var source = _device.RenderBiPlanarTextureToRgbaForFilter(
                        texturePointer, subresourceIndex, in biPlanarView, surfaceDescriptor, toneMap,
                        texWidth, texHeight, srcToneHdr10Filtered);
                    if (source is null
                        || !TryApplyFilterChain(item, source, texWidth, texHeight, 1f, 1f,
                            dx, dy, dw, dh, opacity, rot, srcToneHdr10Filtered,
                            new GpuFilterChain.SourcePublication(
                                videoProvider, frameVersion, 0, GpuFilterChain.SourceKind.D3D11)))
                    {
                        _device.DrawBiPlanarTextureSource(
                            texturePointer, subresourceIndex, in biPlanarView, surfaceDescriptor, toneMap,
                            texWidth, texHeight, dx, dy, dw, dh, opacity, rot, RtAspect);
                    }
                }
                else
                {
                    _device.DrawBiPlanarTextureSource(
                        texturePointer, subresourceIndex, in biPlanarView, surfaceDescriptor, toneMap,
                        texWidth, texHeight, dx, dy, dw, dh, opacity, rot, RtAspect);
                }
            }
            catch (SEHException)
            {
                // The texture was released under the read; skip this frame.
            }
            finally
            {
                videoProvider.ExitD3D11Read();
            }
            return;
        }

        // The CPU path holds a read lease for the whole draw and releases it in the finally.
        var lease = default(FrameReadLease);
        if (!FrameSourceReadExtensions.TryAcquireRead(videoProvider, out lease))
            return;
        try
        {
            frame = lease.Frame;
            if (frame.Format == FrameFormat.Nv12
                && frame.DataPointer != IntPtr.Zero)
            {
                ApplyMediaStretch(item, frame.Width, frame.Height, ref dx, ref dy, ref dw, ref dh);
                SetVideoFilterParams(frame.SurfaceDescriptor, frame.Width, frame.Height);
                var cacheKey = item.Id;
                if (hasFilterChain)
                {
                    var source = _device.RenderNv12SourceToRgbaForFilter(
                        cacheKey, lease.FrameVersion, frame.DataPointer, frame.Width, frame.Height, frame.Stride);
                    if (source is null || !TryApplyFilterChain(item, source, frame.Width, frame.Height, 1f, 1f,
                            dx, dy, dw, dh, opacity, rot, false,
                            new GpuFilterChain.SourcePublication(
                                videoProvider, lease.FrameVersion, 0, GpuFilterChain.SourceKind.Cpu)))
                    {
                        _device.DrawNv12SourceCached(
                            cacheKey, lease.FrameVersion, frame.DataPointer, frame.Width, frame.Height, frame.Stride,
                            dx, dy, dw, dh, opacity, rot, RtAspect);
                    }
                }
                else
                {
                    _device.DrawNv12SourceCached(
                        cacheKey, lease.FrameVersion, frame.DataPointer, frame.Width, frame.Height, frame.Stride,
                        dx, dy, dw, dh, opacity, rot, RtAspect);
                }
            }
            else if (frame.Format == FrameFormat.P010 && frame.DataPointer != IntPtr.Zero)
            {
                RenderCpuP010(item, lease.FrameVersion, in frame, dx, dy, dw, dh, opacity, rot);
            }
            else if (frame.Format == FrameFormat.Bgra32 && frame.DataPointer != IntPtr.Zero)
            {
                ApplyMediaStretch(item, frame.Width, frame.Height, ref dx, ref dy, ref dw, ref dh);
                SetVideoFilterParams(frame.SurfaceDescriptor, frame.Width, frame.Height);
                var cacheKey = item.Id;
                // A BGRA texture cached at this frame version is reused instead of being uploaded
                // again.
                var cached = _device.HasCachedSource(cacheKey, lease.FrameVersion, SourceTextureLayer.Primary);
                if (hasFilterChain)
                {
                    float texScaleX, texScaleY;
                    var source = cached
                        ? _device.GetCachedSourceSrv(
                            cacheKey, out texScaleX, out texScaleY, SourceTextureLayer.Primary)
                        : _device.UploadSourceForFilter(
                            cacheKey, lease.FrameVersion,
                            D3D11CpuUploadSource.FromFrame(in frame),
                            out texScaleX, out texScaleY, SourceTextureLayer.Primary);
                    if (source is null
                        || !TryApplyFilterChain(item, source, frame.Width, frame.Height, texScaleX, texScaleY,
                            dx, dy, dw, dh, opacity, rot, false,
                            new GpuFilterChain.SourcePublication(
                                videoProvider, lease.FrameVersion, 0, GpuFilterChain.SourceKind.Cpu)))
                    {
                        _device.DrawCachedSource(
                            cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                    }
                }
                else if (cached)
                {
                    // A cached texture that fails to draw is uploaded again and drawn.
                    if (!_device.DrawCachedSource(
                            cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary))
                    {
                        _device.UploadAndCacheSource(
                            cacheKey, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                            dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                    }
                }
                else
                {
                    _device.UploadAndCacheSource(
                        cacheKey, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                        dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                }
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    private void RenderCpuP010(
        SceneItem item, long version, in FrameData frame,
        float dx, float dy, float dw, float dh, float opacity, float rot)
    {
        ApplyMediaStretch(item, frame.Width, frame.Height, ref dx, ref dy, ref dw, ref dh);
        SetVideoFilterParams(frame.SurfaceDescriptor, frame.Width, frame.Height);
        // Filtered P010 is tone-mapped when the scene outputs HDR10. A failed filter path falls
        // through to the plain P010 draw.
        var filterSrcToneHdr10 = _device.SceneHdr10Output != null;
        if (GpuFilterChain.HasApplicableFilters(item.Filters))
        {
            var source = _device.RenderCpuP010SourceToRgbaForFilter(
                item.Id, version, in frame, filterSrcToneHdr10);
            if (source is not null && TryApplyFilterChain(
                    item, source, frame.Width, frame.Height, 1f, 1f,
                    dx, dy, dw, dh, opacity, rot, filterSrcToneHdr10,
                    new GpuFilterChain.SourcePublication(
                        item.Video, version, 0, GpuFilterChain.SourceKind.Cpu)))
            {
                return;
            }
        }
        _device.DrawCpuP010Source(item.Id, version, in frame, dx, dy, dw, dh, opacity, rot, RtAspect);
    }

    private void RenderBgra(SceneItem item, float dx, float dy, float dw, float dh, float opacity, float rot)
    {
        var lease = default(FrameReadLease);
        var bgraProvider = (IBgraGpuFrameProvider)item.Video!;
        // A different provider object under the same item id invalidates the cached source.
        if (!_bgraSourceOwners.TryGetValue(item.Id, out var bgraOwner) || !bgraOwner.Matches(bgraProvider))
        {
            // The BGRA texture is dropped and the new provider recorded when the item's provider
            // object changed.
            _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Primary));
            var ownerIdentity = default(WeakIdentity<IBgraGpuFrameProvider>);
            _bgraSourceOwners[item.Id] = WeakIdentity<IBgraGpuFrameProvider>.Capture(
                bgraProvider, ref ownerIdentity);
        }
        var hasEnabledFilters = false;
        // Any enabled filter sends the frame through the filter path.
        for (var i = 0; i < item.Filters.Count; i++)
        {
            if (item.Filters[i].Enabled)
            {
                hasEnabledFilters = true;
                break;
            }
        }

        // The GPU frame lease is tried first. It is disposed in the finally on every path.
        if (bgraProvider.TryAcquireGpuFrame(out var gpuFrameLease))
        {
            try
            {
                var bgraFrame = gpuFrameLease.Frame;
                // A frame not eligible for same-device use drops the cached texture and falls
                // through to the CPU read.
                if (!bgraFrame.CaptureRoute.IsSameDeviceGpuFrameEligible)
                {
                    _device.RemoveCachedSource(new SourceTextureKey(item.Id, SourceTextureLayer.Primary));
                }
                else
                {
                    InvalidateCanvasSource(item.Id);
                    var gpuTextureWidth = bgraFrame.Width;
                    var gpuTextureHeight = bgraFrame.Height;
                    var gpuDx = dx;
                    var gpuDy = dy;
                    var gpuDw = dw;
                    var gpuDh = dh;
                    // Stretch applies only for a non-negative stretch mode.
                    if (item.Stretch >= 0)
                        ApplyMediaStretch(item, gpuTextureWidth, gpuTextureHeight, ref gpuDx, ref gpuDy, ref gpuDw, ref gpuDh);

                    if (hasEnabledFilters)
                    {
                        // Filters work on a copy of the shared texture. When copying fails, the
                        // texture is drawn directly.
                        var source = _device.CopyGpuTextureForFilter(item.Id, in bgraFrame);
                        if (source is not null)
                        {
                            if (!TryApplyFilterChain(
                                    item, source, gpuTextureWidth, gpuTextureHeight, 1f, 1f,
                                    gpuDx, gpuDy, gpuDw, gpuDh, opacity, rot, false,
                                    new GpuFilterChain.SourcePublication(
                                        bgraProvider, bgraFrame.FrameVersion, bgraFrame.TextureEpoch,
                                        GpuFilterChain.SourceKind.D3D11)))
                            {
                                // When the filter chain yields nothing, the unfiltered copy is
                                // drawn.
                                _device.BlitCameraFilteredSrv(
                                    source, gpuDx, gpuDy, gpuDw, gpuDh, opacity, rot, RtAspect, false);
                            }
                            return;
                        }
                    }

                    _device.DrawBgraTextureSource(
                        item.Id, in bgraFrame, gpuDx, gpuDy, gpuDw, gpuDh, opacity, rot, RtAspect);
                    return;
                }
            }
            catch (SEHException)
            {
                // The shared texture vanished under the read; fall back to the CPU frame.
            }
            finally
            {
                gpuFrameLease.Dispose();
            }
        }

        // CPU fallback, also reached after an ineligible or vanished GPU frame.
        if (!FrameSourceReadExtensions.TryAcquireRead(bgraProvider, out lease)) return;
        try
        {
            var frame = lease.Frame;
            if (frame.DataPointer == IntPtr.Zero) return;
            InvalidateCanvasSource(item.Id);
            if (item.Stretch >= 0)
                ApplyMediaStretch(item, frame.Width, frame.Height, ref dx, ref dy, ref dw, ref dh);

            var cacheKey = item.Id;
            var cached = _device.HasCachedSource(cacheKey, lease.FrameVersion, SourceTextureLayer.Primary);
            if (hasEnabledFilters)
            {
                float texScaleX, texScaleY;
                var source = cached
                    ? _device.GetCachedSourceSrv(cacheKey, out texScaleX, out texScaleY, SourceTextureLayer.Primary)
                    : _device.UploadSourceForFilter(
                        cacheKey, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                        out texScaleX, out texScaleY, SourceTextureLayer.Primary);
                if (source is not null
                    && TryApplyFilterChain(
                        item, source, frame.Width, frame.Height, texScaleX, texScaleY,
                        dx, dy, dw, dh, opacity, rot, false,
                        new GpuFilterChain.SourcePublication(
                            bgraProvider, lease.FrameVersion, 0, GpuFilterChain.SourceKind.Cpu)))
                {
                    return;
                }
                _device.DrawCachedSource(
                    cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
            }
            else if (cached)
            {
                if (_device.DrawCachedSource(
                        cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary))
                {
                    return;
                }
                _device.UploadAndCacheSource(
                    cacheKey, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                    dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
            }
            else
            {
                _device.UploadAndCacheSource(
                    cacheKey, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                    dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    private void RenderBitmap(SceneItem item, float dx, float dy, float dw, float dh, float opacity, float rot)
    {
        var sbProvider = (StaticBitmapFrameProvider)item.Video!;
        // A provider swap drops the stale texture before the frame is read.
        TrackGenericSourceOwner(item.Id, sbProvider);
        var lease = default(FrameReadLease);
        if (!sbProvider.TryAcquireFrame(out lease)) return;
        try
        {
            var frame = lease.Frame;
            var version = lease.FrameVersion;
            if (frame.Bitmap is null) return;

            var ptr = frame.Bitmap.GetPixels();
            if (ptr == IntPtr.Zero) return;

            var cacheKey = item.Id;
            var cached = _device.HasCachedSource(cacheKey, version, SourceTextureLayer.Primary);

            // Any filter, enabled or not, sends the bitmap through the filter path.
            if (item.Filters.Count > 0)
            {
                float texScaleX, texScaleY;
                var source = cached
                    ? _device.GetCachedSourceSrv(
                        cacheKey, out texScaleX, out texScaleY, SourceTextureLayer.Primary)
                    : _device.UploadSourceForFilter(
                        cacheKey, version,
                        D3D11CpuUploadSource.FromSkiaPixels(
                            frame.Bitmap.Info, ptr, frame.Bitmap.RowBytes,
                            frame.Bitmap.Width, frame.Bitmap.Height),
                        out texScaleX, out texScaleY, SourceTextureLayer.Primary);
                if (source is null
                    || !TryApplyFilterChain(
                        item, source, frame.Bitmap.Width, frame.Bitmap.Height, texScaleX, texScaleY,
                        dx, dy, dw, dh, opacity, rot, false,
                        new GpuFilterChain.SourcePublication(
                            sbProvider, version, 0, GpuFilterChain.SourceKind.Cpu)))
                {
                    _device.DrawCachedSource(
                        cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                }
                return;
            }
            // Uploads when the version is not cached or the cached texture fails to draw.
            if (!cached || !_device.DrawCachedSource(
                    cacheKey, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary))
            {
                _device.UploadAndCacheSource(
                    cacheKey, version,
                    D3D11CpuUploadSource.FromSkiaPixels(
                        frame.Bitmap.Info, ptr, frame.Bitmap.RowBytes,
                        frame.Bitmap.Width, frame.Bitmap.Height),
                    dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    private void RenderGeneric(SceneItem item, float dx, float dy, float dw, float dh, float opacity, float rot)
    {
        var provider = item.Video!;
        var source = TrackGenericSourceOwner(item.Id, provider);
        var providerVersion = provider.FrameVersion;
        // A provider that had no frame is not retried until its version changes.
        if (source.IsUnavailable && source.UnavailableVersion == providerVersion) return;

        // An unchanged provider version redraws the cached texture; upload happens only on
        // new versions and cache misses.
        if (_device.HasCachedSource(item.Id, providerVersion, SourceTextureLayer.Primary)
            && _device.DrawCachedSource(
                item.Id, dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary))
        {
            return;
        }

        var lease = default(FrameReadLease);
        // A failed read marks the provider unavailable at this version.
        if (!FrameSourceReadExtensions.TryAcquireRead(provider, out lease))
        {
            source.IsUnavailable = true;
            source.UnavailableVersion = providerVersion;
            return;
        }
        try
        {
            source.IsUnavailable = false;
            var frame = lease.Frame;
            switch (frame.Format)
            {
                case FrameFormat.P010:
                    if (frame.DataPointer != IntPtr.Zero)
                        RenderCpuP010(item, lease.FrameVersion, in frame, dx, dy, dw, dh, opacity, rot);
                    break;
                case FrameFormat.Nv12:
                    if (frame.DataPointer != IntPtr.Zero)
                    {
                        // NV12 without a specified surface uses default constants with only the
                        // frame size.
                        if (frame.SurfaceDescriptor.IsSpecified)
                            SetVideoFilterParams(frame.SurfaceDescriptor, frame.Width, frame.Height);
                        else
                            _device.SetFilterParams(CameraFilterConstants.Default with
                            {
                                VideoSizeX = frame.Width,
                                VideoSizeY = frame.Height,
                            });
                        _device.DrawNv12SourceCached(
                            item.Id, lease.FrameVersion, frame.DataPointer, frame.Width, frame.Height, frame.Stride,
                            dx, dy, dw, dh, opacity, rot, RtAspect);
                    }
                    break;
                case FrameFormat.Uyvy422:
                    if (frame.DataPointer != IntPtr.Zero)
                    {
                        _device.UploadAndCacheUyvySource(
                            item.Id, lease.FrameVersion, frame.DataPointer, frame.Width, frame.Height, frame.Stride,
                            frame.SurfaceDescriptor,
                            dx, dy, dw, dh, opacity, rot, RtAspect);
                    }
                    break;
                case FrameFormat.Bgra32:
                    if (frame.DataPointer != IntPtr.Zero)
                    {
                        _device.UploadAndCacheSource(
                            item.Id, lease.FrameVersion, D3D11CpuUploadSource.FromFrame(in frame),
                            dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                    }
                    break;
                case FrameFormat.Bitmap:
                    if (frame.Bitmap is not null)
                    {
                        var ptr = frame.Bitmap.GetPixels();
                        if (ptr != IntPtr.Zero)
                        {
                            _device.UploadAndCacheSource(
                                item.Id, lease.FrameVersion,
                                D3D11CpuUploadSource.FromSkiaPixels(
                                    frame.Bitmap.Info, ptr, frame.Bitmap.RowBytes,
                                    frame.Bitmap.Width, frame.Bitmap.Height),
                                dx, dy, dw, dh, opacity, rot, RtAspect, SourceTextureLayer.Primary);
                        }
                    }
                    break;
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    private GenericSourceState TrackGenericSourceOwner(
        int sourceId, IFrameSource provider)
    {
        // A missing record or a different provider starts a fresh state and removes the old
        // texture.
        if (!_genericSourceStates.TryGetValue(sourceId, out var state)
            || !state.Provider.Matches(provider))
        {
            _device.RemoveCachedSource(new SourceTextureKey(sourceId, SourceTextureLayer.Primary));
            var identity = default(WeakIdentity<IFrameSource>);
            state = new GenericSourceState
            {
                Provider = WeakIdentity<IFrameSource>.Capture(provider, ref identity),
            };
            _genericSourceStates[sourceId] = state;
        }
        return state;
    }

    /// <inheritdoc cref="ISceneRenderer.ReadBackNv12AfterDispatch()"/>
    public Nv12ReadbackResult ReadBackNv12AfterDispatch()
    {
        // Readback runs inside the admission. Total time is the last draw time plus this readback,
        // and metrics skip the auxiliary preview.
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        var start = Stopwatch.GetTimestamp();
        var result = _device.ReadBackNv12FromGpu();
        _lastReadbackMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        _lastTotalMs = _lastDrawMs + _lastReadbackMs;
        if (!_isAuxiliaryPreviewRenderer) MetricsExporter.LastReadbackMs = _lastReadbackMs;
        return result;
    }

    /// <inheritdoc cref="ISceneRenderer.ReadBackNv12AfterDispatch(Memory{byte})"/>
    public Nv12ReadbackResult ReadBackNv12AfterDispatch(
        System.Memory<byte> destination)
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        var start = Stopwatch.GetTimestamp();
        var result = _device.ReadBackNv12FromGpu(destination);
        _lastReadbackMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        _lastTotalMs = _lastDrawMs + _lastReadbackMs;
        if (!_isAuxiliaryPreviewRenderer) MetricsExporter.LastReadbackMs = _lastReadbackMs;
        return result;
    }

    /// <inheritdoc cref="ISceneRenderer.DrainNv12Readback(System.Action{Nv12ReadbackResult})"/>
    public void DrainNv12Readback(System.Action<Nv12ReadbackResult> consumer)
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // Completed NV12 readbacks are handed to the consumer inside the admission.
        _device.DrainNv12Readback(consumer);
    }

    /// <summary>
    /// Reads the canvas to CPU as BGRA into the given buffer (W*H*4 B). Call it between
    /// RenderFrame() and EndFrame().
    /// </summary>
    public bool ReadBackBgra(Span<byte> dest)
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // An unready frame returns false without touching the device.
        return _currentFrameReady && _device.ReadBackBgra(dest);
    }

    /// <summary>
    /// Explicit interface members forward to the timed readback methods.
    /// </summary>
    CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult
        CallaVia.Studio.Engine.Interfaces.ISceneRenderer.ReadBackNv12()
        => ReadBackNv12AfterDispatch();
    CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult
        CallaVia.Studio.Engine.Interfaces.ISceneRenderer.ReadBackNv12(
            System.Memory<byte> destination)
        => ReadBackNv12AfterDispatch(destination);

    /// <summary>
    /// Queues eviction of this item's cache entries — callable from any thread; applied at the
    /// top of the next <see cref="RenderFrame"/>.
    /// </summary>
    public void EvictItemCaches(int itemId)
    {
        // Safe from any thread, since only the concurrent queue is touched. The caches are changed
        // on the render thread.
        _pendingEvictions.Enqueue(itemId);
    }

    private void DrainPendingEvictions()
    {
        while (_pendingEvictions.TryDequeue(out var itemId))
        {
            // Removes every cache for the item: device textures, both canvas layers, filter
            // results, owners and camera state.
            _device.RemoveCachedSource(itemId);
            _canvasCache.Remove(new SourceTextureKey(itemId, SourceTextureLayer.Primary));
            _canvasCache.Remove(new SourceTextureKey(itemId, SourceTextureLayer.Foreground));
            _filterChain.RemoveCachedResult(itemId);
            _genericSourceStates.Remove(itemId);
            _bgraSourceOwners.Remove(itemId);
            // The camera's shared device frame is revoked only when no remaining camera item uses
            // the same key.
            if (_cameraItemState.Remove(itemId, out var state)
                && !string.IsNullOrEmpty(state.DeviceKey))
            {
                var shared = false;
                foreach (var other in _cameraItemState.Values)
                {
                    if (string.Equals(other.DeviceKey, state.DeviceKey, StringComparison.Ordinal))
                    {
                        shared = true;
                        break;
                    }
                }
                if (!shared) _cameraFilter.RevokeD3D11DeviceFrame(state.DeviceKey);
            }
            _cameraFilter.EvictElement(itemId);
        }
    }

    private void ThrowIfNativeProjectionFailed()
    {
        // Volatile read, because failures may be stored from another thread.
        var failure = Volatile.Read(ref _nativeProjectionFailure);
        failure?.Throw();
    }

    private ExceptionDispatchInfo RetainNativeProjectionFailure(object owner, Exception failure)
    {
        var captured = ExceptionDispatchInfo.Capture(failure);
        // The first failure wins. A later call reports the stored one.
        var stored = Interlocked.CompareExchange(ref _nativeProjectionFailure, captured, null) ?? captured;
        // The current frame is no longer ready or complete after a failure.
        _currentFrameReady = false;
        _previewFrameComplete = false;
        var reportingFailures = new List<Exception>();
        var cleanup = new ProjectionNativeCleanupGuard(owner);
        cleanup.RetainUnknown(this, stored.SourceException, reportingFailures);
        try
        {
            DiagnosticsLogger.Error("Projection", stored.SourceException);
        }
        catch (Exception ex) { reportingFailures.Add(ex); }
        // When reporting or cleanup failed, the stored failure becomes an aggregate with the
        // original first.
        if (reportingFailures.Count != 0)
        {
            reportingFailures.Insert(0, stored.SourceException);
            stored = ExceptionDispatchInfo.Capture(new AggregateException(
                "Native projection retirement and reporting failed.", reportingFailures));
            Volatile.Write(ref _nativeProjectionFailure, stored);
        }
        return stored;
    }

    /// <summary>
    /// Size of the native projection render target: the larger of the projection and canvas
    /// sizes, capped. Null when every projection fits the canvas and no separate visibility
    /// pass is needed.
    /// </summary>
    internal static (int width, int height)? ComputeDesiredNativeSize(
        int maxProjWidth, int maxProjHeight,
        int canvasWidth, int canvasHeight,
        int capWidth = MaxNativeProjectionWidth,
        int capHeight = MaxNativeProjectionHeight,
        bool separateVisibility = false)
    {
        // Null when no split is needed and every projection fits the canvas. Otherwise the larger
        // size per axis, clamped to 1..cap. For example 3840x2160 projections on a 1920x1080
        // canvas give 3840x2160, and 9000 wide is clamped to 7680.
        if (!separateVisibility && maxProjWidth <= canvasWidth && maxProjHeight <= canvasHeight)
            return null;
        var width = Math.Clamp(Math.Max(maxProjWidth, canvasWidth), 1, capWidth);
        var height = Math.Clamp(Math.Max(maxProjHeight, canvasHeight), 1, capHeight);
        return (width, height);
    }

    /// <summary>
    /// Builds, rebuilds or releases the native projection stack as decided by the schedule.
    /// </summary>
    private void EnsureNativeProjectionStack((int width, int height)? desired,
        bool projectionsPresent)
    {
        // The schedule chooses build, release or nothing. Build success or failure is reported
        // back to it, so it can pace retries.
        ThrowIfNativeProjectionFailed();
        var current = _nativeStack;
        var currentSize = current is null ? default((int width, int height)?) : (current.Width, current.Height);
        var action = _nativeStackSchedule.Decide(currentSize, desired, projectionsPresent,
            Environment.TickCount64, out var requestedSize);
        if (action == NativeProjectionStackAction.Build)
        {
            if (TryBuildNativeProjectionStack(requestedSize.Item1, requestedSize.Item2))
                _nativeStackSchedule.ReportBuildSucceeded();
            else
                _nativeStackSchedule.ReportBuildFailed(Environment.TickCount64);
        }
        else if (action == NativeProjectionStackAction.Release)
        {
            ReleaseNativeProjectionStack();
        }
    }

    /// <summary>Releases the native-projection stack.</summary>
    private void ReleaseNativeProjectionStack()
    {
        // Null is set after Dispose. If Dispose throws, the stack stays referenced.
        _nativeStack?.Dispose();
        _nativeStack = null;
    }

    /// <summary>
    /// Creates (or replaces) the native-projection stack: a sibling D3D11 device, camera filter
    /// and renderer at the desired size over the same scene. On failure the partial stack is
    /// disposed, the failure is logged and the previous stack is kept.
    /// </summary>
    private bool TryBuildNativeProjectionStack(int width, int height)
    {
        ThrowIfNativeProjectionFailed();
        ObjectDisposedException.ThrowIf(_disposed, this);
        D3D11CompositorDevice? nativeDevice = null;
        CameraFilterCompositor? nativeFilter = null;
        D3D11SceneGraphRenderer? renderer = null;
        NativeProjectionStack? newStack = null;
        Exception? creationFailure = null;
        try
        {
            // Built on a sibling device of the main device at the requested size.
            nativeDevice = D3D11CompositorDevice.ForSiblingOf(_device);
            // A failed initialization leaves no stack, so the rollback runs and false is returned.
            if (nativeDevice.TryInitialize(width, height))
            {
                nativeFilter = new CameraFilterCompositor(nativeDevice);
                renderer = new D3D11SceneGraphRenderer(
                    _scene, nativeDevice, nativeFilter, width, height, _baseWidth, _baseHeight);
                newStack = new NativeProjectionStack(
                    this, _scene, nativeDevice, nativeFilter, renderer, width, height);
                // Checked again after building, because the owner may have been disposed or failed
                // during construction. A throw here is handled by the rollback.
                ObjectDisposedException.ThrowIf(_disposed, this);
                ThrowIfNativeProjectionFailed();
            }
        }
        catch (Exception ex)
        {
            creationFailure = ex;
        }
        if (newStack is null || creationFailure is not null)
        {
            try
            {
                // A built stack is disposed as a whole. Otherwise the parts are disposed in
                // reverse order of creation.
                if (newStack is not null) newStack.Dispose();
                else
                {
                    renderer?.Dispose();
                    nativeFilter?.Dispose();
                    nativeDevice?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failed rollback is terminal: it is retained as the owner's failure and thrown.
                var rollbackFailure = creationFailure is null ? ex
                    : new AggregateException("Native projection creation and rollback failed.",
                        creationFailure, ex);
                object owner = newStack is not null ? newStack
                    : new FailedNativeProjectionConstruction(
                        this, nativeDevice, nativeFilter, renderer);
                RetainNativeProjectionFailure(owner, rollbackFailure).Throw();
            }

            // A failed build keeps the previous stack. Retry timing is left to the schedule.
            DiagnosticsLogger.Warn("Projection",
                $"Native-res projection stack build at {width}x{height} failed ({creationFailure?.ToString() ?? "initialization unavailable"}) " +
                "— keeping the previous source, retry scheduled");
            return false;
        }
        // The new stack is published before the old one is disposed.
        var retired = _nativeStack;
        _nativeStack = newStack;
        retired?.Dispose();
        ThrowIfNativeProjectionFailed();
        return true;
    }

    /// <summary>
    /// The native stack's render target size, or null when no native stack exists.
    /// </summary>
    internal (int width, int height)? NativeProjectionRenderSize
    {
        get
        {
            // Read once, so the width and height come from the same stack.
            var stack = _nativeStack;
            return stack is null ? null : (stack.Width, stack.Height);
        }
    }

    /// <summary>The native renderer instance, null when no native projection stack exists.</summary>
    internal D3D11SceneGraphRenderer? NativeProjectionRendererForTest => _nativeStack?.Renderer;

    /// <summary>
    /// Renders the native projection stack's scene for the current frame with the projection
    /// audience and retains its program frame. With <paramref name="useProgramFrameSnapshot"/>
    /// the program frame's animation context and transition are reused, and the render is
    /// skipped when the scene changed since the program frame.
    /// </summary>
    private bool RenderNativeProjectionFrame(NativeProjectionStack native,
        bool useProgramFrameSnapshot = false)
    {
        using (_scene.BeginRenderRead())
        {
            // When copying the program frame, the render is skipped if the scene, background,
            // publication or transition changed since the program frame.
            if (useProgramFrameSnapshot
                && (_renderedSceneVersion != _scene.SceneVersion
                    || _renderedBackgroundVersion != _scene.BackgroundColorVersion
                    || !ReferenceEquals(_renderedFrameSource, _scene.FrameSourcePublication)
                    || !ReferenceEquals(_renderedTransition, _scene.ActiveTransition)))
            {
                return false;
            }
            // The projection renders with the projection audience, using the program's rendered
            // context when copying.
            native.Renderer.SetAnimationContext(
                (useProgramFrameSnapshot ? _renderedAnimationContext : _animationContext)
                    .WithAudience(SceneRenderAudience.Projection));
            var renderStart = Stopwatch.GetTimestamp();
            // The transition snapshot is set only for this call and cleared in the finally.
            native.Renderer._useProjectionTransitionSnapshot = useProgramFrameSnapshot;
            native.Renderer._projectionTransitionSnapshot = _renderedTransition;
            native.Renderer._projectionTransitionProgress = _renderedTransitionProgress;
            try
            {
                native.Renderer.RenderFrame();
            }
            finally
            {
                native.Renderer._useProjectionTransitionSnapshot = false;
                native.Renderer._projectionTransitionSnapshot = null;
                native.Renderer._projectionTransitionProgress = null;
            }
            MetricsExporter.ProjectionNativeRender.RecordSince(renderStart);
            // An unready projection frame is not retained and reports false.
            if (!native.Renderer._currentFrameReady)
                return false;
            native.Renderer.RetainProgramFrame();
            // A complete projection frame of the current program frame may serve as the operator preview.
            if (useProgramFrameSnapshot && native.Renderer._previewFrameComplete)
                _projectionPreviewSourceFrameId = _currentPreviewIdentity.FrameId;
            // True only when the projection frame was actually retained.
            return native.Renderer.HasRetainedProgramFrame;
        }
    }

    /// <summary>
    /// Test hook: renders the current native projection stack exactly as PresentProjections does.
    /// </summary>
    internal bool RenderNativeProjectionFrameForTest(bool useProgramFrameSnapshot = false)
    {
        // Runs inside the admission like PresentProjections.
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        var native = _nativeStack;
        return native != null && RenderNativeProjectionFrame(native, useProgramFrameSnapshot);
    }

    /// <summary>Test hook: builds or releases the native stack for the given size.</summary>
    internal void EnsureNativeProjectionStackForTest(int desiredW, int desiredH)
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // Non-positive sizes release the stack. Otherwise it is rebuilt only when the size
        // differs.
        if (desiredW <= 0 || desiredH <= 0)
        {
            ReleaseNativeProjectionStack();
            return;
        }
        var current = _nativeStack;
        if (current == null || current.Width != desiredW || current.Height != desiredH)
            TryBuildNativeProjectionStack(desiredW, desiredH);
    }

    /// <summary>
    /// Records one projection present result with the camera timing of the frame that was presented.
    /// </summary>
    internal bool RecordProjectionPresent(
        ProjectionPresentResult result, long presentQpc, bool nativeRender)
    {
        // Uses the native renderer's camera timing when the native stack presented, otherwise this
        // renderer's own.
        var frame = nativeRender
            ? _nativeStack?.Renderer._currentCameraTiming ?? default
            : _currentCameraTiming;
        return CameraProjectionTiming.RecordSuccessfulPresent(
            frame, result, presentQpc, nativeRender);
    }

    /// <summary>
    /// Renders the current frame into every projection window and presents each backbuffer.
    /// Fatal projections are removed after the loop.
    /// </summary>
    public void PresentProjections()
    {
        using var sceneFrame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // Removed outputs are disposed before presenting.
        FlushPendingProjectionDisposals();
        ThrowIfNativeProjectionFailed();
        var projections = _projections;
        if (projections.Length == 0)
        {
            // Without projections the native stack is released.
            EnsureNativeProjectionStack(
                desired: null, projectionsPresent: false);
            // With no projections the schedule is told so, which lets it release the native stack.
            return;
        }

        // Present only when the rendered program frame is still current.
        if (_renderedSceneVersion != _scene.SceneVersion
            || _renderedBackgroundVersion != _scene.BackgroundColorVersion
            || !ReferenceEquals(_renderedFrameSource, _scene.FrameSourcePublication)
            || !ReferenceEquals(_renderedTransition, _scene.ActiveTransition))
        {
            // Presenting is skipped when the scene changed since the program frame.
            return;
        }

        var maxProjWidth = 0;
        var maxProjHeight = 0;
        // Width and height maxima are taken independently. For example 1920x1200 and 2560x1080
        // give 2560x1200.
        for (var i = 0; i < projections.Length; i++)
        {
            var w = projections[i].Width;
            var h = projections[i].Height;
            if (w > maxProjWidth) maxProjWidth = w;
            if (h > maxProjHeight) maxProjHeight = h;
        }

        var visibilitySplit = RequiresSeparateProjectionVisibility();
        var desired = ComputeDesiredNativeSize(
            maxProjWidth, maxProjHeight, _width, _height,
            MaxNativeProjectionWidth, MaxNativeProjectionHeight,
            visibilitySplit);
        EnsureNativeProjectionStack(desired, projectionsPresent: true);
        var nativeStack = _nativeStack;
        // Separate projection visibility requires the native stack; wait for it.
        if (visibilitySplit && nativeStack == null) return;
        // Presents from the native stack when one exists, otherwise from the main device.
        var device = nativeStack?.Device ?? _device;
        var nativeTargetWidth = nativeStack?.Width ?? _width;
        var nativeTargetHeight = nativeStack?.Height ?? _height;
        // With the native stack, its own render must succeed. Without it, the program frame must
        // be ready.
        var nativeFrameReady = nativeStack != null
            ? RenderNativeProjectionFrame(nativeStack, useProgramFrameSnapshot: true)
            : _currentFrameReady;

        if (!nativeFrameReady)
            return;

        // Without a render target nothing is presented.
        if (device.RenderTarget is not null)
        {
            List<D3D11ProjectionOutput>? fatalProjections = null;
            for (var n = 0; n < projections.Length; n++)
            {
                var result = projections[n].PresentLetterboxed(
                    device, nativeTargetWidth, nativeTargetHeight);
                RecordProjectionPresent(result, Stopwatch.GetTimestamp(), nativeStack != null);
                if (result == ProjectionPresentResult.Fatal)
                {
                    // Collect only; removing inside the loop would mutate the snapshot being iterated.
                    (fatalProjections ??= new()).Add(projections[n]);
                }
            }

            if (fatalProjections != null)
            {
                // Fatal outputs are removed after the loop and queued for disposal.
                foreach (var out_ in fatalProjections) RemoveProjection(out_);
            }
        }
    }

    /// <summary>
    /// True when any current or outgoing item can be visible differently in the operator preview
    /// than in projections.
    /// </summary>
    internal bool RequiresSeparateProjectionVisibility()
    {
        // Checks every current and outgoing item inside the render-read scope.
        using var frame = _scene.BeginRenderRead();
        foreach (var item in _scene.GetSnapshot())
            if (item.CanHaveOperatorPreviewVisibilityDifference) return true;
        var transition = _renderedTransition;
        if (transition is not null)
            foreach (var item in transition.FromContentItems)
                if (item.CanHaveOperatorPreviewVisibilityDifference) return true;
        return false;
    }

    /// <inheritdoc cref="ISceneRenderer.FlushPendingProjectionDisposals"/>
    public void FlushPendingProjectionDisposals()
    {
        Exception? constructionCleanupFailure = null;
        if (D3D11ProjectionOutput.HasPendingConstructionCleanup)
        {
            // Construction cleanup is retried. Its failure is logged after draining, not thrown.
            try { D3D11ProjectionOutput.RetryPendingConstructionCleanup(true); }
            catch (Exception ex) { constructionCleanupFailure = ex; }
        }
        try
        {
            if (_hasPendingProjectionDisposal) DrainPendingProjectionDisposals();
        }
        finally
        {
            if (constructionCleanupFailure is not null)
            {
                DiagnosticsLogger.Error(
                    "Projection construction retirement",
                    constructionCleanupFailure);
            }
        }
    }

    /// <inheritdoc cref="ISceneRenderer.ConvertToNv12(Nv12FrameRequest)"/>
    public Nv12ConversionResult ConvertToNv12(Nv12FrameRequest request)
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // A disposed renderer reports the device as unavailable.
        if (_disposed)
            return Nv12ConversionResult.DeviceUnavailable();
        // Requires a retained frame or a ready current frame, according to the request.
        if (request.UseRetainedProgramFrame ? !HasRetainedProgramFrame : !_currentFrameReady)
            return Nv12ConversionResult.NotReady();
        // Attaches the camera timing of whichever frame is converted.
        return _device.DispatchRgbaToNv12(request with
        {
            CameraTiming = request.UseRetainedProgramFrame
                ? _retainedCameraTiming : _currentCameraTiming
        });
    }

    /// <inheritdoc cref="ISceneRenderer.HasRetainedProgramFrame"/>
    public bool HasRetainedProgramFrame
        => !_disposed && Volatile.Read(ref _nativeProjectionFailure) is null
            && _device.HasRetainedProgramFrame;

    /// <inheritdoc cref="ISceneRenderer.RetainProgramFrame"/>
    public void RetainProgramFrame()
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The decision is recorded even for audiences that return without retaining.
        _retentionDecisionMade = true;
        // Only program and native-projection frames are retained.
        if (!_isNativeProjectionRenderer && _renderAudience != SceneRenderAudience.Program)
            return;
        // An unready or outdated frame discards the retained frame.
        if (!_currentFrameReady
            || _renderedSceneVersion != _scene.SceneVersion
            || _renderedBackgroundVersion != _scene.BackgroundColorVersion)
        {
            // An incomplete or outdated frame discards the retained frame.
            _device.DiscardRetainedProgramFrame();
            // Cleared with the frame, so timing and identity are never reused without the frame
            // they belong to.
            _retainedCameraTiming = default;
            _retainedContentIdentity = null;
            return;
        }

        // The frame, timing, identity and versions are saved together.
        _device.RetainProgramFrame();
        _retainedCameraTiming = _currentCameraTiming;
        _retainedContentIdentity = _currentPreviewIdentity.ContentIdentity;
        _retainedSceneVersion = _renderedSceneVersion;
        _retainedBackgroundVersion = _renderedBackgroundVersion;
    }

    /// <inheritdoc cref="ISceneRenderer.DiscardRetainedProgramFrame"/>
    public void DiscardRetainedProgramFrame()
    {
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        // Counts as an explicit decision, which suppresses retention in EndFrame.
        _retentionDecisionMade = true;
        _device.DiscardRetainedProgramFrame();
        _retainedCameraTiming = default;
        _retainedContentIdentity = null;
    }

    /// <inheritdoc cref="ISceneRenderer.EndFrame()"/>
    public void EndFrame() => EndFrame(publishPreview: true);

    /// <inheritdoc cref="ISceneRenderer.EndFrame(bool)"/>
    public void EndFrame(bool publishPreview)
    {
        // Program frames with a preview consumer and operator-only visibility differences get a
        // separate operator preview.
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        if (publishPreview && !_isNativeProjectionRenderer
            && !_isAuxiliaryPreviewRenderer
            && _renderAudience == SceneRenderAudience.Program
            && _device.HasPreviewConsumer && RequiresSeparateOperatorPreview())
        {
            var programContext = _animationContext;
            // The program frame is finished first without publishing. That inner call also handles
            // its retention.
            EndFrame(publishPreview: false);
            try
            {
                // Reuses the projection frame when possible, otherwise renders again for the
                // operator preview.
                if (!TryReuseProjectionForOperatorPreview())
                {
                    SetAnimationContext(programContext
                        .WithAudience(SceneRenderAudience.OperatorPreview));
                    RenderFrame();
                }
                _operatorPreviewFailures = 0;
            }
            catch (Exception ex) when (!GpuFaultClassifier.Classify(
                GpuFaultOperation.Render, ex).RequiresRecovery)
            {
                // A failed preview render means no preview is published for this cycle. Only the
                // first failure of a run is logged.
                publishPreview = false;
                if (_operatorPreviewFailures++ == 0)
                    DiagnosticsLogger.Error("OperatorPreview", ex);
            }
            finally
            {
                // The program context is restored either way.
                SetAnimationContext(programContext);
            }
        }

        // Counts requested previews withheld because camera work was incomplete.
        if (publishPreview && !_previewFrameComplete)
            IncompleteCameraPreviewFrames++;

        // Observed before gating, so snapshot diagnostics see every frame boundary.
        ObservePendingSnapshot(publishPreview);
        // Incomplete frames are never published.
        publishPreview &= _previewFrameComplete;
        _device.EndFrame(publishPreview, _currentPreviewIdentity);
        // A pending snapshot is served only after publishing.
        if (publishPreview) DrainPendingSnapshot();
        // Without an explicit retention decision this frame, program frames are retained here.
        if (!_retentionDecisionMade
            && (_isNativeProjectionRenderer || _renderAudience == SceneRenderAudience.Program))
            RetainProgramFrame();
    }

    /// <summary>
    /// Serves the operator preview from the native projection frame rendered for the current
    /// program frame, when it is complete and the scene has not changed since.
    /// </summary>
    private bool TryReuseProjectionForOperatorPreview()
    {
        // An editing snapshot constrains only the preview, so it cannot reuse the projection.
        if (_previewEditingElementId is null && _nativeStack is { } projection
            && _projectionPreviewSourceFrameId == _currentPreviewIdentity.FrameId
            && _currentPreviewIdentity.IsSpecified
            && projection.Renderer._previewFrameComplete
            && _renderedSceneVersion == _scene.SceneVersion
            && _renderedBackgroundVersion == _scene.BackgroundColorVersion
            && ReferenceEquals(_renderedFrameSource, _scene.FrameSourcePublication)
            && ReferenceEquals(_renderedTransition, _scene.ActiveTransition)
            && _device.TryCopyProjectionToOperatorPreview(projection.Device))
        {
            // Reuse needs no editing element, a matching frame id, a complete projection frame, an
            // unchanged scene and a successful copy. The projection's identity is then taken with
            // the operator audience.
            _renderAudience = SceneRenderAudience.OperatorPreview;
            _currentPreviewIdentity = projection.Renderer._currentPreviewIdentity with
            {
                Audience = _renderAudience
            };
            _currentCameraTiming = projection.Renderer._currentCameraTiming;
            _currentFrameReady = _previewFrameComplete = true;
            ReusedProjectionPreviewFrames++;
            return true;
        }
        return false;
    }

    private bool RequiresSeparateOperatorPreview()
    {
        using var frame = _scene.BeginRenderRead();
        // Only items whose preview visibility can differ are checked, in the operator-preview
        // context.
        var previewContext = _animationContext.WithAudience(SceneRenderAudience.OperatorPreview);
        foreach (var item in _scene.GetSnapshot())
        {
            if (!item.CanHaveOperatorPreviewVisibilityDifference) continue;
            if (SceneItemAnimationResolver.IsVisibleForRendering(
                    item, previewContext,
                    _scene.GetLayer(item.LayerIndex).Opacity))
                return true;
        }

        // An operator-only animation may be visible only in the outgoing transition scene.
        var transition = _renderedTransition;
        if (transition is not null)
        {
            // Outgoing items are checked in the transition's own context with the operator-preview
            // audience.
            var incomingContext = transition.FromRenderContext
                .WithAudience(SceneRenderAudience.OperatorPreview);
            foreach (var item in transition.FromContentItems)
            {
                if (!item.CanHaveOperatorPreviewVisibilityDifference) continue;
                if (SceneItemAnimationResolver.IsVisibleForRendering(
                        item, incomingContext, _scene.Content.Opacity))
                    return true;
            }
        }
        return false;
    }

    /// <remarks>
    /// Add/Remove synchronize only the copy-on-write array; presenting reads a snapshot of it.
    /// </remarks>
    public void AddProjection(D3D11ProjectionOutput output)
    {
        // Copy-on-write: presenting threads see either the old array or the new one.
        lock (_projectionWriteLock)
        {
            var current = _projections;
            var next = new D3D11ProjectionOutput[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[current.Length] = output;
            _projections = next;
        }
    }

    /// <remarks>The removed output is disposed later by the presenting thread.</remarks>
    public void RemoveProjection(D3D11ProjectionOutput output)
    {
        lock (_projectionWriteLock)
        {
            var current = _projections;
            // An output that is not found is still queued for disposal, without duplicates.
            var index = Array.IndexOf(current, output);
            if (index >= 0)
            {
                var next = new D3D11ProjectionOutput[current.Length - 1];
                // Copies the elements before and after the index. Removing index 1 of 3 copies
                // element 0, then element 2.
                if (index > 0) Array.Copy(current, 0, next, 0, index);
                if (index < next.Length)
                    Array.Copy(current, index + 1, next, index, next.Length - index);
                _projections = next;
            }
            // An older snapshot may still reference the output, so disposal is deferred.
            if (!_pendingProjectionDisposal.Contains(output))
            {
                // Disposal waits for the presenting thread, since an older snapshot may still
                // present this output.
                _pendingProjectionDisposal.Add(output);
                _hasPendingProjectionDisposal = true;
            }
        }
    }

    /// <summary>
    /// Disposes removed projection outputs; an output stays queued until its native retirement
    /// owner may be forgotten.
    /// </summary>
    private void DrainPendingProjectionDisposals()
    {
        List<D3D11ProjectionOutput> pending;
        lock (_projectionWriteLock)
        {
            if (_pendingProjectionDisposal.Count == 0)
            {
                _hasPendingProjectionDisposal = false;
                return;
            }
            // Disposal runs outside the lock on a copy of the queue.
            pending = new List<D3D11ProjectionOutput>(_pendingProjectionDisposal);
        }
        foreach (var output in pending)
        {
            // Dispose errors are ignored. An output stays queued until its native retirement owner
            // may be forgotten.
            try { output.Dispose(); }
            catch (Exception) { }
            finally
            {
                if (output.CanForgetNativeRetirementOwner)
                {
                    lock (_projectionWriteLock)
                    {
                        _pendingProjectionDisposal.Remove(output);
                        _hasPendingProjectionDisposal
                            = _pendingProjectionDisposal.Count != 0;
                    }
                }
            }
        }
    }

    public int ProjectionCount => _projections.Length;

    public D3D11CompositorDevice Device => _device;

    public int RenderWidth => _width;

    public int RenderHeight => _height;

    /// <summary>
    /// Non-negative stretch modes with a native size adjust the bounds. Mode 2 fits with the
    /// smaller ratio and mode 3 fills with the larger. For example a 400x300 box with 800x400
    /// native size gives 400x200 at y+50 in mode 2, and 600x300 at x-100 in mode 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static RectF GetStretchedBounds(SceneItem item, RectF baseBounds)
    {
        static RectF UniformRect(float ex, float ey, float ew, float eh, int nw, int nh, float scale)
        {
            var scaled_w = nw * scale;
            var scaled_h = nh * scale;
            return new RectF(ex + (ew - scaled_w) / 2f, ey + (eh - scaled_h) / 2f, scaled_w, scaled_h);
        }

        var stretch = item.Stretch;
        var nw = item.NativeWidth;
        var nh = item.NativeHeight;

        if (stretch < 0 || nw <= 0 || nh <= 0)
            return baseBounds;

        var b = baseBounds;
        var ex = b.X;
        var ey = b.Y;
        var ew = b.Width;
        var eh = b.Height;

        switch (stretch)
        {
            case 0: // NONE: Native size, centered
                return new RectF(ex + (ew - nw) / 2f, ey + (eh - nh) / 2f, nw, nh);
            case 1: // FILL: Unchanged
                return baseBounds;
            case 2: return UniformRect(ex, ey, ew, eh, nw, nh, Math.Min(ew / nw, eh / nh));
            case 3: return UniformRect(ex, ey, ew, eh, nw, nh, Math.Max(ew / nw, eh / nh));
            default:
                return baseBounds;
        }
    }

    /// <inheritdoc cref="ISceneRenderer.Dispose"/>
    public void Dispose()
    {
        // Checked before and after entering the admission, like RenderFrame.
        ThrowIfNativeProjectionFailed();
        using var frame = NativeModel3DGraphicsAdmission.Shared.Enter();
        ThrowIfNativeProjectionFailed();
        // The retained frame is discarded first, while the device is still in use.
        _device.DiscardRetainedProgramFrame();
        // Dispose removed projections while the shared device is still alive.
        DrainPendingProjectionDisposals();
        // Set after draining, so snapshot calls from then on return null.
        _disposed = true;
        // Camera read retirement starts before the native stack is disposed. Then the pending
        // snapshot is cancelled and the pools, gauge and filter chain are released.
        _cameraGpuReads?.Dispose();
        _nativeStack?.Dispose();
        _nativeStack = null;
        CancelPendingSnapshotOnDispose();
        _canvasScratch.Dispose();
        _cacheGauge?.Dispose();
        _cacheGauge = null;
        _filterChain.Dispose();
        _genericSourceStates.Clear();
        _bgraSourceOwners.Clear();
    }
}
