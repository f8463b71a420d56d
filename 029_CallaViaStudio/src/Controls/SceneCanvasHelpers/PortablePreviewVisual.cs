/*
 * Draws a scene preview inside an Avalonia composition custom visual on the render thread, using
 * Skia with the GPU context Avalonia leases for each frame. Other threads call Publish, which
 * stores the newest PortablePreviewState under a lock and says whether a WakeMessage must be
 * posted. OnMessage and OnAnimationFrameUpdate decide when to invalidate. OnRender then either
 * draws frames imported from a shared Program display registration or composites the scene itself
 * with a SkiaGpuCompositor that is rebuilt whenever the context, scene or sizes change. Release
 * takes two steps: BeginRelease marks the visual as stopping, and ReleaseMessage, once delivered
 * to OnMessage, frees the GPU objects and completes the returned task. The helper types below pick
 * consumer task failures, create surfaces with rollback, count native owners still being disposed,
 * and hold generation-checked retry state with backoff.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using SkiaSharp;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class PortableScenePreviewVisual : CompositionCustomVisualHandler
{
    /// <summary>
    /// Sentinel object compared by reference in OnMessage, so a wake can never be confused with any
    /// other message object.
    /// </summary>
    internal static readonly object WakeMessage = new();
    /// <summary>
    /// Called with (this, true, null) after the first completed frame and with (this, false,
    /// failure) when rendering fails.
    /// </summary>
    private readonly Action<PortableScenePreviewVisual, bool, Exception?> _report;
    /// <summary>
    /// Guards _latest, _wakeQueued, _stopping and the registration of _programDisplay, which the
    /// publishing thread and the render thread share.
    /// </summary>
    private readonly Lock _mailbox = new();
    /// <summary>
    /// Remembers what was last composited, so a frame is recomposited only when the published state
    /// needs it.
    /// </summary>
    private readonly PortablePreviewRenderDemand _renderDemand = new();
    /// <summary>
    /// Completes when release finishes. RunContinuationsAsynchronously keeps awaiting code from
    /// running inline inside OnMessage or the release continuation. The instance itself also serves
    /// as the release message identity.
    /// </summary>
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private PortablePreviewState _latest;
    /// <summary>
    /// True while a wake message is outstanding, so a burst of Publish calls posts only one
    /// message.
    /// </summary>
    private bool _wakeQueued;
    private bool _stopping;
    /// <summary>
    /// Set by ReportRenderingFailure. It ends animation and render work for this visual.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Ensures the ready report is sent once per successful start. It is cleared again on failure.
    /// </summary>
    private bool _ready;
    private bool _releaseStarted;
    /// <summary>
    /// Once set, DisposeRenderer refuses to run, so the renderer is never rebuilt over quarantined
    /// native resources.
    /// </summary>
    private Exception? _cleanupFailure;
    private SkiaGpuCompositor? _renderer;
    private RecordingScene? _scene;
    private GRContext? _context;
    private IPlatformGraphicsContext? _nativeContext;
    /// <summary>
    /// These four cached sizes, together with _scene, decide whether OnRender must rebuild the
    /// renderer.
    /// </summary>
    private int _width;
    private int _height;
    private int _canvasWidth;
    private int _canvasHeight;
    private long _animationUpdateCount;
    private long _completedRenderCount;
    private SkiaProjectionOverlay? _projectionOverlay;
    private SKPaint? _projectionBackground;
    private PortableProgramDriver.DisplayRegistration? _programDisplay;
    private ICompositorBackend? _programBackend;
    private PortableProgramPreviewFrame? _programFrame;
    /// <summary>
    /// Once true, TryDrawProgramFrame always returns false and frames come from the local
    /// compositor.
    /// </summary>
    private bool _programUnavailable;
    /// <summary>
    /// Holds the first Program capability failure until its registration has completed and the
    /// fallback can be finalized.
    /// </summary>
    private NotSupportedException? _programCapabilityFailure;
    /// <summary>
    /// Starting at -1 differs from the 0 used when there is no calibration overlay, so the first
    /// frame with an overlay invalidates.
    /// </summary>
    private int _projectionOverlayVersion = -1;
    private int _calibrationOverlayVersion = -1;
    /// <summary>
    /// Last editing element and anchor sent to the Program display. They are resent only when they
    /// change.
    /// </summary>
    private string? _programEditingElement;
    private GeometricCalloutAnchor _programEditingCalloutAnchor;

    /// <summary>
    /// Read atomically so that threads other than the render thread can poll progress.
    /// </summary>
    internal long AnimationUpdateCount =>
        Interlocked.Read(ref _animationUpdateCount);

    internal long CompletedRenderCount =>
        Interlocked.Read(ref _completedRenderCount);

    internal PortableScenePreviewVisual(
        Action<PortableScenePreviewVisual, bool, Exception?> report)
    {
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    /// <summary>
    /// Always stores the state unless stopping, but returns true only when the caller must post
    /// WakeMessage. Example: three publishes before the render thread runs return true, false,
    /// false, and the single OnMessage then sees the third state.
    /// </summary>
    internal bool Publish(PortablePreviewState state)
    {
        using (_mailbox.EnterScope())
        {
            if (_stopping)
                return false;
            _latest = state;
            if (_wakeQueued)
                return false;
            _wakeQueued = true;
            return true;
        }
    }

    /// <summary>
    /// Stops the Program display under the same lock that TryDrawProgramFrame registers under, so a
    /// registration either sees _stopping or is stopped here. The task completes only after
    /// ReleaseMessage is handled in OnMessage.
    /// </summary>
    internal Task BeginRelease()
    {
        using (_mailbox.EnterScope())
        {
            _stopping = true;
            _programDisplay?.Stop();
        }
        return _released.Task;
    }

    /// <summary>
    /// Logs only when Retain reports that the object was newly retained.
    /// </summary>
    internal void Quarantine(Exception failure)
    {
        if (NativeResourceQuarantine.Retain(this, failure,
            nameof(PortableScenePreviewVisual)))
        {
            DiagnosticsLogger.Error(nameof(PortableScenePreviewVisual), failure);
        }
    }

    // Runs on Avalonia's render thread. It must never block it.
    public override void OnMessage(object message)
    {
        // Release path. _releaseStarted makes duplicate release messages harmless.
        // CompleteProgramReleaseAsync is not awaited; it reports through _released itself. If
        // DisposeRenderer throws, for example because _cleanupFailure was set, the task is faulted
        // instead.
        if (ReferenceEquals(message, _released))
        {
            if (_releaseStarted) return;
            _releaseStarted = true;
            try
            {
                DisposeRenderer();
                _projectionBackground?.Dispose();
                _projectionBackground = null;
                CompleteProgramReleaseAsync();
            }
            catch (Exception e)
            {
                Quarantine(e);
                _released.TrySetException(e);
            }
            return;
        }
        // Messages other than release and wake are ignored.
        if (!ReferenceEquals(message, WakeMessage))
            return;
        using (_mailbox.EnterScope())
        {
            // The flag is cleared before the stop check, so the next Publish queues a new wake
            // even if this one does nothing.
            _wakeQueued = false;
            if (_stopping)
                return;
        }
        if (_failed)
            return;
        // Draws once now and starts the animation frame loop that OnAnimationFrameUpdate keeps
        // alive.
        Invalidate();
        RegisterForNextAnimationFrameUpdate();
    }

    /// <summary>
    /// Exposes the completion source only as the message identity that starts release.
    /// </summary>
    internal object ReleaseMessage => _released;

    /// <summary>
    /// Each return before RegisterForNextAnimationFrameUpdate ends the loop; stopping, failure and
    /// exceptions all do so.
    /// </summary>
    public override void OnAnimationFrameUpdate()
    {
        Interlocked.Increment(ref _animationUpdateCount);
        PortablePreviewState latest;
        using (_mailbox.EnterScope())
        {
            if (_stopping || _failed)
                return;
            latest = _latest;
        }

        try
        {
            // A running Program owner already supplies the render/output cadence.
            // Do not consult or resolve UI animation state from the native clock.
            bool programOwnsCadence =
                _programDisplay is not null && !_programUnavailable;
            // Animation is resolved only when no running Program owner supplies the cadence.
            if (!programOwnsCadence)
                latest = ResolveAnimation(latest);
            // Invalidates when the Program owns the cadence, when the state needs a recomposite,
            // or when overlay versions or overlay animation changed. Example: calibration version
            // 3 drawn and now 4 causes a redraw even if the scene is unchanged.
            if (programOwnsCadence ||
                _renderDemand.RequiresRender(latest) ||
                latest.ProjectionOverlay is not null &&
                (_projectionOverlayVersion !=
                    ProjectionOverlayState.Instance.Version ||
                 _calibrationOverlayVersion !=
                    (latest.CalibrationOverlay?.Version ?? 0) ||
                 _projectionOverlay?.RequiresAnimationFrame() == true))
            {
                Invalidate();
            }
            RegisterForNextAnimationFrameUpdate();
        }
        catch (Exception failure)
        {
            ReportRenderingFailure(failure);
        }
    }

    /// <summary>
    /// Works on a copy of the published state taken under the lock, so later Publish calls do not
    /// change this frame.
    /// </summary>
    public override void OnRender(ImmediateDrawingContext drawingContext)
    {
        PortablePreviewState latest;
        using (_mailbox.EnterScope())
        {
            if (_stopping || _failed)
                return;
            latest = _latest;
        }

        // Nothing can be drawn without a scene or with a non-positive size.
        if (latest.Scene is null || latest.Width <= 0 || latest.Height <= 0)
            return;

        try
        {
            // Requires a Skia lease with a GPU context, a direct surface and the native platform
            // context. Each missing piece throws NotSupportedException, which reaches
            // ReportRenderingFailure.
            if (drawingContext.TryGetFeature(
                    typeof(Avalonia.Skia.ISkiaSharpApiLeaseFeature)) is
                not Avalonia.Skia.ISkiaSharpApiLeaseFeature feature)
            {
                throw new NotSupportedException(
                    "Avalonia did not provide a Skia drawing lease.");
            }

            using Avalonia.Skia.ISkiaSharpApiLease lease = feature.Lease();
            GRContext context = lease.GrContext;
            if (context is null)
            {
                throw new NotSupportedException(
                    "Avalonia supplied a raster drawing lease without a GPU " +
                    "context for this preview.");
            }
            if (lease.SkSurface is null)
            {
                throw new NotSupportedException(
                    "Avalonia supplied a GPU context without a direct drawing " +
                    "surface for this preview.");
            }
            IPlatformGraphicsContext? nativeContext;
            // The platform lease is disposed at the end of this block; only the context reference
            // is kept for identity checks and EnsureNativeCurrent.
            using (Avalonia.Skia.ISkiaSharpPlatformGraphicsApiLease? platformLease =
                lease.TryLeasePlatformGraphicsApi())
            {
                nativeContext = platformLease?.Context;
                if (nativeContext is null)
                {
                    throw new NotSupportedException(
                        "Avalonia did not provide its native GPU context.");
                }
            }

            bool sceneChanged = !ReferenceEquals(_scene, latest.Scene) ||
                                _width != latest.Width ||
                                _height != latest.Height ||
                                _canvasWidth != latest.CanvasWidth ||
                                _canvasHeight != latest.CanvasHeight;
            // Rebuilds when either context, the scene identity, any size or the HDR10 output
            // setting differs. DisposeRenderer also drops Program graphics and resets the overlay
            // versions.
            if (!ReferenceEquals(_context, context) ||
                !ReferenceEquals(_nativeContext, nativeContext) ||
                sceneChanged ||
                _renderer is not null &&
                    _renderer.ColorPlan.Hdr10Output != latest.ColorPlan?.Hdr10Output)
            {
                DisposeRenderer();
                _context = context;
                _nativeContext = nativeContext;
                _width = latest.Width;
                _height = latest.Height;
                _canvasWidth = latest.CanvasWidth;
                _canvasHeight = latest.CanvasHeight;
                _scene = latest.Scene;
            }

            // Program frames take precedence. A true result ends this frame even when nothing was
            // drawn because the Program is still starting.
            if (TryDrawProgramFrame(
                    lease,
                    context,
                    nativeContext,
                    latest))
            {
                return;
            }

            // Animation is resolved only for the local compositor path, after the Program path
            // declines.
            latest = ResolveAnimation(latest);

            // The renderer is created lazily, after any rebuild has cleared it.
            if (_renderer is null)
            {
                ICompositorBackend backend = PortablePreviewBackendFactory.Create(
                    context,
                    nativeContext,
                    EnsureNativeCurrent,
                    VerifyRenderAccess);
                _renderer = new SkiaGpuCompositor(
                    latest.Scene,
                    latest.Width,
                    latest.Height,
                    backend,
                    new Domain.Size2D(latest.CanvasWidth, latest.CanvasHeight),
                    latest.ColorPlan);
                // Keep the exact instance bound for eviction after any swap.
                _scene = latest.Scene;
                // Removed scene items evict renderer caches. DisposeRenderer unsubscribes from
                // this same _scene instance.
                _scene.ItemRemoved += _renderer.EvictItemCaches;

                DiagnosticsLogger.Log(
                    nameof(PortableScenePreviewVisual),
                    $"Same-context preview: {latest.Width}x{latest.Height}; " +
                    $"{nativeContext.GetType().Name}");
            }

            // The operator preview, which has no overlay, composites on every render. A projection
            // composites only when the demand tracker reports a change and otherwise redraws the
            // last frame.
            bool operatorRenderChanged =
                latest.ProjectionOverlay is null ||
                _renderDemand.RequiresRender(latest);
            if (operatorRenderChanged)
            {
                _renderer.SetAnimationContext(latest.Animation);
                _renderDemand.CaptureBeforeRender(latest);
                // The editing highlight is passed only to the operator preview; projection output
                // gets no element and GeometricCalloutAnchor.None.
                _renderer.SetPreviewEditingElement(
                    latest.ProjectionOverlay is null
                        ? latest.EditingElementId
                        : null,
                    latest.ProjectionOverlay is null
                        ? latest.EditingCalloutAnchor
                        : GeometricCalloutAnchor.None);
                _renderer.CompositeFrame();
                _renderDemand.CompleteRender();
            }

            Avalonia.Rect renderBounds = GetRenderBounds();
            SKRect sceneDestination = GetSceneDestination(
                latest,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            DrawProjectionBackground(
                lease.SkCanvas,
                latest,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            if (latest.ProjectionOverlay?.ShowSceneBackground ?? true)
            {
                // Mirroring translates by the full width and then scales x by -1, flipping the
                // scene about the vertical center. RestoreToCount undoes this even if drawing
                // throws, so the overlay below is not mirrored.
                int saved = lease.SkCanvas.Save();
                if (latest.ProjectionOverlay?.MirrorHorizontal == true)
                {
                    lease.SkCanvas.Translate((float)renderBounds.Width, 0);
                    lease.SkCanvas.Scale(-1, 1);
                }
                try
                {
                    _renderer.DrawCurrentFrame(
                        lease.SkCanvas,
                        context,
                        sceneDestination);
                }
                finally
                {
                    lease.SkCanvas.RestoreToCount(saved);
                }
            }
            DrawProjectionOverlay(
                lease.SkCanvas,
                latest,
                sceneDestination,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            Interlocked.Increment(ref _completedRenderCount);

            // Reports ready only on the first completed frame since the last failure.
            if (!_ready)
            {
                _ready = true;
                _report(this, true, null);
            }
        }
        catch (Exception failure)
        {
            ReportRenderingFailure(failure);
        }
    }

    /// <summary>
    /// Only projection states that supply an animation getter are changed. They get a fresh context
    /// switched to the projection audience; every other state is returned unchanged.
    /// </summary>
    internal static PortablePreviewState ResolveAnimation(
        PortablePreviewState state)
    {
        if (state.ProjectionOverlay is null ||
            state.GetAnimationContext is null)
            return state;

        SceneItemRenderContext context = state.GetAnimationContext();
        return state with
        {
            Animation = context.WithAudience(SceneRenderAudience.Projection)
        };
    }

    /// <summary>
    /// Operator previews fill the bounds. Projections are letterboxed with aspect preserved and
    /// centered. Example: bounds 1920x1200 and canvas 1920x1080 give scale min(1, 1.111) = 1 and
    /// top (1200 - 1080) / 2 = 60, so the rectangle is (0, 60, 1920, 1140).
    /// </summary>
    internal static SKRect GetSceneDestination(
        in PortablePreviewState state,
        float width,
        float height)
    {
        if (state.ProjectionOverlay is null)
            return new SKRect(0, 0, width, height);

        float scale = MathF.Min(
            width / state.CanvasWidth,
            height / state.CanvasHeight);
        float contentWidth = state.CanvasWidth * scale;
        float contentHeight = state.CanvasHeight * scale;
        float left = (width - contentWidth) / 2;
        float top = (height - contentHeight) / 2;
        return new SKRect(
            left,
            top,
            left + contentWidth,
            top + contentHeight);
    }

    /// <summary>
    /// Projections get a black backdrop over the whole bounds, so letterbox bars stay black. The
    /// paint is created once and reused.
    /// </summary>
    private void DrawProjectionBackground(
        SKCanvas canvas,
        in PortablePreviewState state,
        float width,
        float height)
    {
        if (state.ProjectionOverlay is null)
            return;
        _projectionBackground ??= new SKPaint { Color = SKColors.Black };
        canvas.DrawRect(0, 0, width, height, _projectionBackground);
    }

    /// <summary>
    /// The overlay draws in physical pixels. The canvas is scaled by 1 / RenderScaling, and the
    /// sizes and scene rectangle are multiplied by it. Example: width 800 at scaling 1.5 becomes
    /// Ceiling(1200) = 1200. The checked casts throw OverflowException for sizes beyond int.
    /// Versions are read before drawing, so a change during Draw still compares unequal next frame.
    /// </summary>
    private void DrawProjectionOverlay(
        SKCanvas canvas,
        in PortablePreviewState state,
        SKRect sceneRect,
        float width,
        float height)
    {
        ProjectionOverlayConfig? overlay = state.ProjectionOverlay;
        if (overlay is null)
            return;
        _projectionOverlay ??= new SkiaProjectionOverlay();
        float overlayScaling = (float)state.RenderScaling;
        int overlayVersion = ProjectionOverlayState.Instance.Version;
        int calibrationVersion = state.CalibrationOverlay?.Version ?? 0;
        int saved = canvas.Save();
        try
        {
            canvas.Scale(1f / overlayScaling);
            _projectionOverlay.Draw(
                canvas,
                checked((int)Math.Ceiling(width * overlayScaling)),
                checked((int)Math.Ceiling(height * overlayScaling)),
                new SKRect(
                    sceneRect.Left * overlayScaling,
                    sceneRect.Top * overlayScaling,
                    sceneRect.Right * overlayScaling,
                    sceneRect.Bottom * overlayScaling),
                overlay,
                state.CalibrationOverlay);
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
        _projectionOverlayVersion = overlayVersion;
        _calibrationOverlayVersion = calibrationVersion;
    }

    /// <summary>
    /// Failures that need quarantine are also recorded in _cleanupFailure, which blocks later
    /// renderer rebuilds. Every failure marks the visual failed, stops the Program display and is
    /// reported.
    /// </summary>
    internal void ReportRenderingFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (CompositorResourceQuarantine.RequiresQuarantine(failure))
        {
            _cleanupFailure = failure;
            Quarantine(failure);
        }
        _failed = true;
        _ready = false;
        _programDisplay?.Stop();
        _report(this, false, failure);
    }

    /// <summary>
    /// Uses GetRenderBounds only as an access check and discards its result. It is handed to the
    /// backends and frame readers as their check.
    /// </summary>
    private void VerifyRenderAccess()
    {
        _ = GetRenderBounds();
    }

    /// <summary>
    /// Makes the native GPU context current for the caller, who disposes the returned scope. It
    /// throws if there is no context or the context was lost.
    /// </summary>
    private IDisposable EnsureNativeCurrent()
    {
        VerifyRenderAccess();
        IPlatformGraphicsContext context = _nativeContext ??
            throw new InvalidOperationException(
                "The preview has no native GPU context.");
        if (context.IsLost)
            throw new InvalidOperationException(
                "The Avalonia GPU context was lost.");
        return context.EnsureCurrent();
    }

    /// <summary>
    /// Throws before releasing anything if quarantined resources exist. Program graphics go first,
    /// then the renderer, after unsubscribing it from the scene it was bound to. Identities and
    /// versions are then cleared, so the next render rebuilds everything.
    /// </summary>
    private void DisposeRenderer()
    {
        if (_cleanupFailure is { } cleanupFailure)
        {
            throw new InvalidOperationException(
                "GPU preview initialization left quarantined native resources.",
                cleanupFailure);
        }

        DisposeProgramGraphics();
        if (_renderer is not null)
        {
            if (_scene is not null)
                _scene.ItemRemoved -= _renderer.EvictItemCaches;
            _renderer.Dispose();
            _renderer = null;
        }

        _projectionOverlay?.Dispose();
        _projectionOverlay = null;
        _projectionOverlayVersion = -1;
        _calibrationOverlayVersion = -1;
        _scene = null;
        _context = null;
        _nativeContext = null;
        _renderDemand.Reset();
    }

    /// <summary>
    /// False means draw with the local compositor. True means this frame is handled, whether a
    /// Program frame was drawn or drawing was skipped while waiting.
    /// </summary>
    private bool TryDrawProgramFrame(
        Avalonia.Skia.ISkiaSharpApiLease lease,
        GRContext context,
        IPlatformGraphicsContext nativeContext,
        PortablePreviewState state)
    {
        bool operatorPreview = state.ProjectionOverlay is null;
        // Operator previews need RegisterOperatorDisplay and projections need
        // RegisterProgramDisplay; without the matching callback, or after fallback, this path is
        // skipped.
        if ((operatorPreview
                ? state.RegisterOperatorDisplay is null
                : state.RegisterProgramDisplay is null) ||
            _programUnavailable)
        {
            return false;
        }
        // A lost context throws InvalidOperationException, which the NotSupportedException handler
        // below does not catch, so it ends in ReportRenderingFailure.
        if (nativeContext.IsLost || context.IsAbandoned)
        {
            throw new InvalidOperationException(
                "The shared Program preview GPU context was lost.");
        }

        try
        {
            if (!PortablePreviewBackendFactory.SupportsProgramImport(context, nativeContext))
            {
                // A rebuilt context that cannot import after a display is already attached raises
                // NotSupportedException for the handler below, instead of quietly returning false.
                if (_programDisplay is not null)
                {
                    throw new NotSupportedException(
                        "The replacement Avalonia context cannot import Program frames.");
                }
                return false;
            }
            if (_programDisplay is null)
            {
                // Registering under the lock pairs with BeginRelease: if stopping, nothing is
                // registered and nothing is drawn.
                using (_mailbox.EnterScope())
                {
                    if (_stopping)
                        return true;
                    _programEditingElement = state.ProjectionOverlay is null
                        ? state.EditingElementId
                        : null;
                    _programEditingCalloutAnchor = state.ProjectionOverlay is null
                        ? state.EditingCalloutAnchor
                        : GeometricCalloutAnchor.None;
                    _programDisplay = operatorPreview
                        ? state.RegisterOperatorDisplay!(
                            _programEditingElement,
                            _programEditingCalloutAnchor)
                        : state.RegisterProgramDisplay!(null);
                }
                DiagnosticsLogger.Log(
                    nameof(PortableScenePreviewVisual),
                    operatorPreview
                        ? "Attaching operator preview to the shared Program owner."
                        : "Attaching projector to the shared Program owner.");
            }
            // After a capability failure, frames are skipped until the registration completes, and
            // then this returns false for fallback.
            if (_programCapabilityFailure is not null)
                return !CompleteUnavailableProgram();
            // Frames are skipped until the display reports ready. A faulted Ready is likewise
            // waited on until Completion finishes.
            if (!_programDisplay.Ready.IsCompleted)
                return true;
            if (_programDisplay.Ready.IsFaulted &&
                !_programDisplay.Completion.IsCompleted)
            {
                return true;
            }
            // Rethrows a Ready fault. A completed Completion either rethrows its own failure or is
            // turned into a stopped-owner error.
            IProgramDisplayExporter exporter =
                _programDisplay.Ready.GetAwaiter().GetResult();
            if (_programDisplay.Completion.IsCompleted)
            {
                _programDisplay.Completion.GetAwaiter().GetResult();
                throw new InvalidOperationException(
                    "The shared Program preview owner has stopped.");
            }
            if (operatorPreview &&
                (_programEditingElement != state.EditingElementId ||
                 _programEditingCalloutAnchor != state.EditingCalloutAnchor))
            {
                _programDisplay.SetPreviewEditingElement(
                    state.EditingElementId,
                    state.EditingCalloutAnchor);
                _programEditingElement = state.EditingElementId;
                _programEditingCalloutAnchor = state.EditingCalloutAnchor;
            }

            // The import backend is created once per context and released by
            // DisposeProgramGraphics.
            _programBackend ??= PortablePreviewBackendFactory.Create(
                context,
                nativeContext,
                EnsureNativeCurrent,
                VerifyRenderAccess);
            // Null means no completed Program frame is available yet; the frame is skipped.
            SKImage? frame = ReadProgramFrame(exporter);
            if (frame is null)
                return true;
            Avalonia.Rect renderBounds = GetRenderBounds();
            SKRect destination = GetSceneDestination(
                state,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            DrawProjectionBackground(
                lease.SkCanvas,
                state,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            if (state.ProjectionOverlay?.ShowSceneBackground ?? true)
                lease.SkCanvas.DrawImage(frame, destination, null);
            DrawProjectionOverlay(
                lease.SkCanvas,
                state,
                destination,
                (float)renderBounds.Width,
                (float)renderBounds.Height);
            Interlocked.Increment(ref _completedRenderCount);
            if (!_ready)
            {
                _ready = true;
                DiagnosticsLogger.Log(
                    nameof(PortableScenePreviewVisual),
                    operatorPreview
                        ? "Shared Program GPU preview is presenting completed operator frames."
                        : "Shared Program GPU projector is presenting completed Program frames.");
                _report(this, true, null);
            }
            return true;
        }
        catch (NotSupportedException failure)
            when (_programCapabilityFailure is null &&
                  CanFallbackFromProgramFailure(failure))
        {
            DisposeProgramGraphics();
            _programCapabilityFailure = failure;
            _programDisplay?.Stop();
            return !CompleteUnavailableProgram();
        }
    }

    /// <summary>
    /// Matches the backend and exporter on a shared transport, trying IOSurface first and then
    /// DMA-BUF. The frame reader is created on the first match and reused. Without a match it
    /// throws NotSupportedException, which feeds the fallback above.
    /// </summary>
    private SKImage? ReadProgramFrame(IProgramDisplayExporter exporter)
    {
        if (_programBackend is IIosurfaceCompositorBackend iosurfaceBackend &&
            exporter is IIosurfaceFrameSourceProvider provider &&
            provider.IosurfaceFrameSource is { } iosurface)
        {
            _programFrame ??= new PortableProgramPreviewFrame(
                iosurfaceBackend,
                CompositorRenderAccess.ForExternalOwner(VerifyRenderAccess));
            return _programFrame.Read(iosurface);
        }
        if (_programBackend is IDmaBufCompositorBackend dmaBufBackend &&
            exporter is IDmaBufFrameSourceProvider dmaBufProvider &&
            dmaBufProvider.DmaBufFrameSource is { } dmaBuf)
        {
            _programFrame ??= new PortableProgramPreviewFrame(dmaBufBackend);
            return _programFrame.Read(dmaBuf);
        }
        throw new NotSupportedException(
            "The preview GPU backend and Program exporter have no compatible native frame transport.");
    }

    /// <summary>
    /// Returns false while the registration is still finishing. Afterwards it ignores a startup
    /// refusal, lets any other Completion failure propagate, and reads Ready.Exception so a fault
    /// is observed rather than left unobserved. Then it marks the Program unavailable.
    /// </summary>
    private bool CompleteUnavailableProgram()
    {
        PortableProgramDriver.DisplayRegistration? display = _programDisplay;
        if (display is not null)
        {
            if (!display.Completion.IsCompleted)
                return false;
            try
            {
                display.Completion.GetAwaiter().GetResult();
            }
            catch (NotSupportedException failure)
                when (display.IsCompletedStartupRefusal(failure))
            {
            }
            _ = display.Ready.Exception;
        }
        _programUnavailable = true;
        DiagnosticsLogger.Warn(
            nameof(PortableScenePreviewVisual),
            $"Shared Program transport unavailable; retaining same-context GPU preview: {_programCapabilityFailure}");
        return true;
    }

    /// <summary>
    /// The frame is disposed inside a backend frame scope before the backend itself. Any failure is
    /// recorded, quarantined and rethrown, which blocks later rebuilds.
    /// </summary>
    private void DisposeProgramGraphics()
    {
        if (_programBackend is null)
            return;
        try
        {
            using (_programBackend.BeginFrame())
            {
                _programFrame?.Dispose();
                _programFrame = null;
            }
            _programBackend.Dispose();
            _programBackend = null;
        }
        catch (Exception failure)
        {
            _cleanupFailure = failure;
            Quarantine(failure);
            throw;
        }
    }

    /// <summary>
    /// Awaits display disposal without returning to the render thread, ignores a startup refusal
    /// and observes Ready faults before completing _released. Any other failure is quarantined and
    /// faults the release task.
    /// </summary>
    private async Task CompleteProgramReleaseAsync()
    {
        try
        {
            PortableProgramDriver.DisplayRegistration? display = _programDisplay;
            if (display is not null)
            {
                try
                {
                    await display.DisposeAsync().ConfigureAwait(false);
                }
                catch (NotSupportedException failure)
                    when (display.IsCompletedStartupRefusal(failure))
                {
                }
                finally
                {
                    _ = display.Ready.Exception;
                }
            }
            _released.TrySetResult();
        }
        catch (Exception e)
        {
            Quarantine(e);
            _released.TrySetException(e);
        }
    }

    /// <summary>
    /// When the registration itself faulted, only its startup refusal allows fallback. Otherwise
    /// any NotSupportedException, such as a missing transport, does.
    /// </summary>
    private bool CanFallbackFromProgramFailure(NotSupportedException failure)
    {
        PortableProgramDriver.DisplayRegistration? display = _programDisplay;
        if (display is not null && (display.Ready.IsFaulted ||
                                    display.Completion.IsFaulted))
        {
            return display.IsCompletedStartupRefusal(failure);
        }

        return true;
    }
}

internal static class PreviewConsumerTaskFailure
{
    /// <summary>
    /// Returns the exception of a completed task that faulted or was canceled, as GetResult
    /// rethrows it, and null for running or successful tasks.
    /// </summary>
    internal static Exception? GetCompletedFailure(Task task)
    {
        if (!task.IsCompleted || task.IsCompletedSuccessfully)
            return null;
        try
        {
            task.GetAwaiter().GetResult();
            return null;
        }
        catch (Exception failure)
        {
            return failure;
        }
    }

    /// <summary>
    /// The import task has priority: while it is running nothing is reported, even if present has
    /// already failed. Example: import succeeded and present faulted returns
    /// ("UpdateWithKeyedMutexAsync", failure).
    /// </summary>
    internal static (string Operation, Exception Failure)? Select(
        Task? import,
        Task? present)
    {
        if (import is not null)
        {
            if (!import.IsCompleted) return null;
            if (GetCompletedFailure(import) is { } failure)
                return ("ImportImage", failure);
        }
        if (present is not null &&
            GetCompletedFailure(present) is { } presentFailure)
        {
            return ("UpdateWithKeyedMutexAsync", presentFailure);
        }
        return null;
    }
}

internal static class PreviewConsumerSurfaceCreation
{
    /// <summary>
    /// A failure in create propagates with nothing to undo. If bind fails, rollback runs; a
    /// rollback failure goes to quarantine, and the original bind exception is rethrown either way.
    /// </summary>
    internal static TSurface Create<TSurface>(
        Func<TSurface> create,
        Action<TSurface> bind,
        Action<TSurface> rollback,
        Action<TSurface, Exception> quarantine)
        where TSurface : class
    {
        TSurface surface = create();
        try
        {
            bind(surface);
            return surface;
        }
        catch
        {
            try { rollback(surface); }
            catch (Exception rollbackFailure)
            {
                quarantine(surface, rollbackFailure);
            }
            throw;
        }
    }
}

/// <summary>
/// Counts native owners whose disposal is in progress or failed, with their byte sizes, plus totals
/// of completed and failed disposals.
/// </summary>
internal sealed class PreviewNativeRetirementBudget
{
    private int _retainedCount;
    private long _retainedBytes;
    private long _completedCount;
    private long _failureCount;

    internal int RetainedCount => Volatile.Read(ref _retainedCount);
    internal long RetainedBytes => Interlocked.Read(ref _retainedBytes);
    internal long CompletedCount => Interlocked.Read(ref _completedCount);
    internal long FailureCount => Interlocked.Read(ref _failureCount);

    /// <summary>
    /// Counts the owner as retained before disposing and releases the count only on success, so
    /// failed owners stay in RetainedCount and RetainedBytes. Example: two 4096-byte owners, one
    /// failing, leave 1 retained, 4096 bytes, 2 completed, 1 failure. A negative or zero byte count
    /// throws.
    /// </summary>
    internal async Task ObserveAsync(IAsyncDisposable owner, long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytes);
        Interlocked.Increment(ref _retainedCount);
        Interlocked.Add(ref _retainedBytes, bytes);
        bool released = false;
        try
        {
            await owner.DisposeAsync().ConfigureAwait(false);
            released = true;
        }
        catch
        {
            Interlocked.Increment(ref _failureCount);
            throw;
        }
        finally
        {
            Interlocked.Increment(ref _completedCount);
            if (released)
            {
                Interlocked.Decrement(ref _retainedCount);
                Interlocked.Add(ref _retainedBytes, -bytes);
            }
        }
    }
}

/// <summary>
/// Tracks one recovery at a time per owner and generation, so callbacks from revoked or replaced
/// recoveries are ignored.
/// </summary>
internal sealed class PreviewConsumerRecoveryState<TOwner>
    where TOwner : class
{
    internal const int MaximumAttempts = 3;

    private long _generation;
    private TOwner? _owner;
    private bool _recovering;
    private int _attempts;

    /// <summary>
    /// Bumping the generation invalidates every token handed out before. This is the only place
    /// attempts are reset.
    /// </summary>
    internal void Revoke()
    {
        _generation++;
        _owner = null;
        _recovering = false;
        _attempts = 0;
    }

    /// <summary>
    /// The generation is returned even when another recovery is already running and false is
    /// returned.
    /// </summary>
    internal bool TryBegin(TOwner owner, out long generation)
    {
        generation = _generation;
        if (_recovering) return false;
        _owner = owner;
        _recovering = true;
        return true;
    }

    internal bool IsCurrent(TOwner owner, long generation) =>
        _recovering &&
        _generation == generation &&
        ReferenceEquals(_owner, owner);

    /// <summary>
    /// Backoff doubles from 100 ms: attempts give 100, 200 and 400 ms, and the fourth call returns
    /// false.
    /// </summary>
    internal bool TryTakeAttempt(
        TOwner owner,
        long generation,
        out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        if (!IsCurrent(owner, generation) || _attempts >= MaximumAttempts)
            return false;
        delay = TimeSpan.FromMilliseconds(100 << _attempts++);
        return true;
    }

    /// <summary>
    /// Only the current owner and generation end the recovery; stale calls do nothing. Attempts are
    /// kept until Revoke.
    /// </summary>
    internal void Complete(TOwner owner, long generation)
    {
        if (IsCurrent(owner, generation))
        {
            _recovering = false;
            _owner = null;
        }
    }
}
