/*
 * Shows frames from a D3D11 compositor device, or from a projection output's clean preview, on an
 * Avalonia composition drawing surface through GPU interop. Attaching to the visual tree gets the
 * interop and creates the surface and its visual. AttachDevice records the source and its size,
 * and TryCreateSwapchainAsync builds a D3D11PreviewSwapchain and takes a consumer lease whose
 * frame callback hands frames to the publication coordinator. Attachment and consumer generation
 * counters, together with reference checks, let each async continuation notice that it has been
 * superseded. Disposal of swapchains and surfaces is chained as Task<bool> results, so a surface
 * is disposed only after its swapchains have released their images, and a false result holds back
 * reattachment and recovery. Consumer failures start a bounded retry recovery.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;

using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Controls;

public sealed partial class ScenePreviewControl : Control
{
    private CancellationTokenSource? _consumerRecoveryCancellation;
    /// <summary>
    /// Raised by RevokePreviewConsumerRecovery; async work captures it and stops when it changes.
    /// </summary>
    private long _previewConsumerGeneration;
    private volatile D3D11CompositorDevice? _device;
    /// <summary>
    /// Size of the source render target given to AttachDevice; the preview target below is the size
    /// chosen for the on-screen texture.
    /// </summary>
    private int _renderWidth;
    private int _renderHeight;
    private int _previewTargetWidth;
    private int _previewTargetHeight;
    /// <summary>
    /// Set on detach from the visual tree and cleared again on attach, so it marks "not attached"
    /// rather than a final state.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Incremented on every attach and detach, so continuations of an older attachment fail
    /// IsCurrentAttachment.
    /// </summary>
    private long _attachmentGeneration;
    private TopLevel? _topLevel;
    private Compositor? _compositor;
    private ICompositionGpuInterop? _gpuInterop;
    private CompositionDrawingSurface? _surface;
    private CompositionSurfaceVisual? _visual;
    private volatile D3D11PreviewSwapchain? _swapchain;
    private IDisposable? _previewConsumerLease;
    private volatile D3D11ProjectionOutput? _projectionSource;
    /// <summary>
    /// Stopwatch timestamp before which projection frames are dropped, which limits the projection
    /// preview to one frame per second.
    /// </summary>
    private long _nextProjectionFrame;
    /// <summary>
    /// Zero means no status reported, 1 ready and 2 failed, as set by ReportProjectionPreviewState.
    /// </summary>
    private int _projectionPreviewState;
    private readonly PreviewProducerStageTelemetry _previewProducerStageTelemetry;
    private readonly PreviewExternalImageWaitTelemetry _previewExternalPresentTelemetry;
    private readonly PreviewImportedImageDisposeTelemetry _previewImportedImageDisposeTelemetry;
    private readonly DispatcherTimer _previewResizeDebounceTimer;
    /// <summary>
    /// Kept so telemetry is still available after the swapchain is retired; the owner field lets a
    /// later disposal update only the snapshot of the most recently retired swapchain.
    /// </summary>
    private PreviewSwapchainTelemetrySnapshot? _lastPreviewTelemetry;
    private D3D11PreviewSwapchain? _lastPreviewTelemetryOwner;
    private readonly PreviewFramePublicationCoordinator<
        PreviewFrameSource,
        D3D11PreviewSwapchainImage,
        D3D11PreviewSwapchain> _publication;
    private ProjectionCalibrationOverlayState? _projectionCalibrationOverlay;
    private readonly PreviewConsumerRecoveryState<D3D11PreviewSwapchain> _consumerRecovery = new();
    private Task _consumerRecoveryTask = Task.CompletedTask;
    /// <summary>
    /// False means native retirement failed and the owners were retained; creation, attachment and
    /// recovery await these tasks and stop on false.
    /// </summary>
    private Task<bool> _swapchainDisposalTask = Task.FromResult(true);
    private Task<bool> _surfaceDisposalTask = Task.FromResult(true);
    private readonly Lock _previewTelemetryLock = new();
    public ScenePreviewControl()
    {
        _previewProducerStageTelemetry = new();
        _previewExternalPresentTelemetry = new(5);
        _previewImportedImageDisposeTelemetry = new();
        // Layout changes restart this timer, so resizing the texture waits until layout has been
        // quiet for 150 ms.
        _previewResizeDebounceTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        _previewResizeDebounceTimer.Tick += OnPreviewResizeDebounceTick;
        // Publication work is posted to the UI thread and skipped for any swapchain that is no
        // longer current.
        _publication = new(dispatch =>
            Dispatcher.UIThread.Post(dispatch),
            CanPublishPreviewFrame,
            ObservePreviewPublicationFailure);
    }

    internal event Action<bool>? ProjectionPreviewStatusChanged;

    internal void AttachProjection(
        D3D11CompositorDevice device,
        D3D11ProjectionOutput projection,
        int width,
        int height) => AttachDeviceCore(device, width, height, projection);

    /// <summary>
    /// By their code, the first callback installs a surface visual as the element child, the second
    /// undoes that (restoring the previous child only if ours is still installed) and disposes the
    /// surface, and the third runs when that cleanup throws, retaining both objects and making the
    /// surface disposal result false.
    /// </summary>
    private void CreatePreviewConsumerSurface(
        Compositor compositor,
        ICompositionGpuInterop interop)
    {
        var previousVisual = ElementComposition.GetElementChildVisual(this);
        CompositionSurfaceVisual? visual = null;
        var surface = PreviewConsumerSurfaceCreation.Create(
            compositor.CreateDrawingSurface,
            allocatedSurface =>
            {
                visual = compositor.CreateSurfaceVisual();
                visual.Surface = allocatedSurface;
                visual.Size = new(
                    (float)Bounds.Width,
                    (float)Bounds.Height);
                ElementComposition.SetElementChildVisual(this, visual);
            },
            allocatedSurface =>
            {
                if (visual is not null)
                {
                    if (ElementComposition.GetElementChildVisual(this)
                        == visual)
                    {
                        ElementComposition.SetElementChildVisual(
                            this,
                            previousVisual);
                    }

                    visual.Surface = null;
                }

                allocatedSurface.Dispose();
            },
            (allocatedSurface, cleanupFailure) =>
            {
                // A false result makes later attach and surface creation stop until the control's
                // disposal state changes.
                _surfaceDisposalTask = Task.FromResult(false);
                NativeResourceQuarantine.Retain(
                    allocatedSurface,
                    cleanupFailure,
                    "WindowsPreviewPartialSurface");
                if (visual is not null)
                {
                    NativeResourceQuarantine.Retain(
                        visual,
                        cleanupFailure,
                        "WindowsPreviewPartialVisual");
                }

                DiagnosticsLogger.Error(
                    nameof(ScenePreviewControl),
                    cleanupFailure);
            });
        // The fields are assigned only after Create returns, so if Create throws they keep their
        // previous values.
        _gpuInterop = interop;
        _surface = surface;
        _visual = visual;
    }

    private async Task<bool> EnsurePreviewConsumerSurfaceAsync()
    {
        // Fast path when a surface already exists; otherwise the method waits for any pending
        // surface disposal and rechecks the generations after every await.
        if (_gpuInterop is not null && _surface is not null)
        {
            return true;
        }

        var compositor = _compositor;
        var attachmentGeneration = _attachmentGeneration;
        var consumerGeneration = _previewConsumerGeneration;
        if (compositor is null || !await _surfaceDisposalTask)
        {
            return false;
        }

        if (!IsCurrentPreviewConsumer(
            attachmentGeneration,
            consumerGeneration,
            compositor))
        {
            return false;
        }

        try
        {
            var interop = await compositor.TryGetCompositionGpuInterop();
            if (!IsCurrentPreviewConsumer(
                attachmentGeneration,
                consumerGeneration,
                compositor)
                || interop is null || interop.IsLost)
            {
                return false;
            }

            // Rechecked because another caller may have created the surface while this one awaited
            // interop.
            if (_gpuInterop is null || _surface is null)
            {
                CreatePreviewConsumerSurface(compositor, interop);
            }

            return true;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ScenePreviewControl), exception);
            return false;
        }
    }

    /// <summary>
    /// True only if the control is attached, has a device, and neither generation nor the
    /// compositor has changed since the caller captured them.
    /// </summary>
    private bool IsCurrentPreviewConsumer(
        long attachmentGeneration,
        long consumerGeneration,
        Compositor compositor)
        => !_disposed
        && _device is not null
        && _attachmentGeneration == attachmentGeneration
        && _previewConsumerGeneration == consumerGeneration
        && ReferenceEquals(_compositor, compositor);

    /// <summary>
    /// Same test plus the recovery generation, so a recovery that has been revoked or restarted
    /// stops.
    /// </summary>
    private bool IsCurrentPreviewConsumerRecovery(
        long attachmentGeneration,
        long consumerGeneration,
        Compositor compositor,
        D3D11PreviewSwapchain owner,
        long recoveryGeneration)
        => !_disposed
        && _attachmentGeneration == attachmentGeneration
        && _previewConsumerGeneration == consumerGeneration
        && ReferenceEquals(_compositor, compositor)
        && _device is not null
        && _consumerRecovery.IsCurrent(owner, recoveryGeneration);

    private void RevokePreviewConsumerRecovery()
    {
        // Bumping the generation invalidates in-flight surface creation, swapchain creation and
        // recovery; cancelling interrupts a recovery that is waiting out its delay.
        _previewConsumerGeneration++;
        _consumerRecovery.Revoke();
        _consumerRecoveryCancellation?.Cancel();
        _consumerRecoveryCancellation = null;
    }

    /// <summary>
    /// May be called off the UI thread, so recovery is started through a post.
    /// </summary>
    private void OnPreviewConsumerFailure(
        D3D11PreviewSwapchain owner,
        string operation,
        Exception failure)
        => Dispatcher.UIThread.Post(() =>
            BeginPreviewConsumerRecovery(owner, operation, failure));

    private void BeginPreviewConsumerRecovery(
        D3D11PreviewSwapchain owner,
        string operation,
        Exception failure)
    {
        // Ignores failures from a swapchain that is no longer current and failures that arrive
        // while a recovery for this owner is already running.
        if (_disposed || !ReferenceEquals(_swapchain, owner)
            || _compositor is null
            || !_consumerRecovery.TryBegin(owner, out var generation))
        {
            return;
        }

        DiagnosticsLogger.Warn(
            nameof(ScenePreviewControl),
            $"Rebinding failed preview consumer after {operation}: " +
            $"{failure.GetType().Name} (0x{failure.HResult:X8}).");

        var cancellation = new CancellationTokenSource();
        _consumerRecoveryCancellation = cancellation;
        _consumerRecoveryTask = RecoverPreviewConsumerAsync(
            owner, generation, _attachmentGeneration, _previewConsumerGeneration,
            cancellation);
    }

    private async Task RecoverPreviewConsumerAsync(
        D3D11PreviewSwapchain owner,
        long recoveryGeneration,
        long attachmentGeneration,
        long consumerGeneration,
        CancellationTokenSource cancellation)
    {
        // Runs synchronously up to its first await straight from BeginPreviewConsumerRecovery,
        // which checked that the compositor is non-null.
        var compositor = _compositor!;
        var surface = _surface;
        try
        {
            // Teardown order matters: the swapchain is retired first, the surface is taken off the
            // visual, and the surface is disposed only after the swapchain disposal succeeds.
            RetirePreviewSwapchain();

            var failedVisual = _visual;
            if (failedVisual is not null)
            {
                failedVisual.Surface = null;
            }

            _surface = null;
            _gpuInterop = null;
            _surfaceDisposalTask = surface is null
                ? _swapchainDisposalTask
                : DisposeDetachedSurfaceAsync(surface, _swapchainDisposalTask);
            if (!await _surfaceDisposalTask)
            {
                DiagnosticsLogger.Error(
                    nameof(ScenePreviewControl),
                    "Preview recovery stopped: native retirement failed; retained owners remain charged.");
                return;
            }

            // Each pass takes one attempt and its delay from the recovery state; the loop ends
            // when the budget is spent or the recovery is no longer current.
            while (IsCurrentPreviewConsumerRecovery(
                attachmentGeneration,
                consumerGeneration,
                compositor,
                owner,
                recoveryGeneration)
                && _consumerRecovery.TryTakeAttempt(
                    owner,
                    recoveryGeneration,
                    out var delay))
            {
                // Revocation cancels this delay; the resulting OperationCanceledException is
                // swallowed below.
                await Task.Delay(delay, cancellation.Token);
                if (!IsCurrentPreviewConsumerRecovery(
                    attachmentGeneration,
                    consumerGeneration,
                    compositor,
                    owner,
                    recoveryGeneration))
                {
                    return;
                }

                try
                {
                    var recoveredInterop = await compositor
                        .TryGetCompositionGpuInterop();
                    if (!IsCurrentPreviewConsumerRecovery(
                        attachmentGeneration,
                        consumerGeneration,
                        compositor,
                        owner,
                        recoveryGeneration))
                    {
                        return;
                    }

                    // A missing or lost interop uses up this attempt without building anything.
                    if (recoveredInterop is null || recoveredInterop.IsLost)
                    {
                        continue;
                    }

                    CreatePreviewConsumerSurface(
                        compositor,
                        recoveredInterop);
                    // recovering: true stops TryCreateSwapchainAsync from awaiting
                    // _consumerRecoveryTask, which is this very task and would never complete.
                    await TryCreateSwapchainAsync(recovering: true);
                    if (!IsCurrentPreviewConsumerRecovery(
                        attachmentGeneration,
                        consumerGeneration,
                        compositor,
                        owner,
                        recoveryGeneration))
                    {
                        return;
                    }

                    // Recovery counts as successful only when both the swapchain and its lease
                    // exist.
                    if (_swapchain is not null && _previewConsumerLease is not null)
                    {
                        DiagnosticsLogger.Log(
                            nameof(ScenePreviewControl),
                            "Preview consumer rebound after exact native retirement.");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    DiagnosticsLogger.Error(
                        nameof(ScenePreviewControl),
                        exception);
                }

                // After a failed attempt, the partly built swapchain and surface are torn down in
                // the same order as before the next try.
                if (!IsCurrentPreviewConsumerRecovery(
                    attachmentGeneration,
                    consumerGeneration,
                    compositor,
                    owner,
                    recoveryGeneration)
                    || !await _surfaceDisposalTask)
                {
                    return;
                }

                RetirePreviewSwapchain();
                if (_surface is { } failedSurface)
                {
                    var surfaceVisual = _visual;
                    if (surfaceVisual is not null)
                    {
                        surfaceVisual.Surface = null;
                    }

                    _surface = null;
                    _gpuInterop = null;
                    _surfaceDisposalTask = DisposeDetachedSurfaceAsync(
                        failedSurface,
                        _swapchainDisposalTask);
                    if (!await _surfaceDisposalTask)
                    {
                        return;
                    }
                }
            }

            // Reaching here while still current means the loop ended because the attempt budget
            // ran out.
            if (IsCurrentPreviewConsumerRecovery(
                attachmentGeneration,
                consumerGeneration,
                compositor,
                owner,
                recoveryGeneration))
            {
                DiagnosticsLogger.Error(
                    nameof(ScenePreviewControl),
                    "Preview consumer recovery exhausted its bounded retry budget; a new device/visual attachment is required.");
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ScenePreviewControl), exception);
        }
        finally
        {
            // Frees the recovery slot for this owner; the cancellation field is cleared only if no
            // newer recovery has replaced it.
            _consumerRecovery.Complete(owner, recoveryGeneration);
            if (ReferenceEquals(_consumerRecoveryCancellation, cancellation))
            {
                _consumerRecoveryCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    public void AttachDevice(D3D11CompositorDevice device, int width, int height)
        => AttachDeviceCore(device, width, height, null);

    private void AttachDeviceCore(
        D3D11CompositorDevice device,
        int width,
        int height,
        D3D11ProjectionOutput? projection)
    {
        if (_disposed)
        {
            return;
        }

        // Same device, size and projection source is a no-op; any difference leads to a full
        // detach and a fresh swapchain.
        if (ReferenceEquals(_device, device)
            && _renderWidth == width
            && _renderHeight == height
            && ReferenceEquals(_projectionSource, projection))
        {
            return;
        }

        DetachDevice();

        _projectionSource = projection;
        // Resets the projection throttle and status so the new source reports from scratch.
        Interlocked.Exchange(ref _nextProjectionFrame, 0);
        Interlocked.Exchange(ref _projectionPreviewState, 0);
        _device = device;
        _renderWidth = width;
        _renderHeight = height;
        _previewTargetWidth = 0;
        _previewTargetHeight = 0;
        UpdatePreviewTargetSize();

        // _compositor is set only after OnAttachedToVisualTree obtains interop; before that, that
        // method creates the swapchain itself.
        if (_compositor is not null)
        {
            _ = TryCreateSwapchainAsync();
        }
    }

    public void DetachDevice()
    {
        // Revoking first makes any running recovery give up before the swapchain it rebuilds is
        // taken away.
        RevokePreviewConsumerRecovery();
        _projectionSource = null;
        _device = null;
        RetirePreviewSwapchain();
    }

    private void RetirePreviewSwapchain()
    {
        // The lease is dropped first so the source stops calling back for this swapchain, then
        // pending publications are cancelled.
        Interlocked.Exchange(ref _previewConsumerLease, null)?.Dispose();
        _publication.CancelPending();

        var swapchain = Interlocked.Exchange(ref _swapchain, null);
        if (swapchain is not null)
        {
            // The snapshot is taken before disposal so it can still be read after the swapchain is
            // gone.
            var telemetry = swapchain.GetTelemetrySnapshot();
            lock (_previewTelemetryLock)
            {
                _lastPreviewTelemetry = telemetry;
                _lastPreviewTelemetryOwner = swapchain;
            }

            TrackSwapchainDisposal(swapchain);
        }
    }

    private void OnCompositorPresentFrame(
        PreviewFrameSource sceneRt,
        D3D11PreviewSwapchain owner)
    {
        // Frames for a swapchain that has since been replaced are ignored.
        if (_disposed || !ReferenceEquals(_swapchain, owner))
        {
            return;
        }

        if (_projectionSource is not null)
        {
            // Projection throttle: a frame at time t sets the next allowed time to t plus one
            // second of Stopwatch ticks, and earlier frames are dropped.
            var now = Stopwatch.GetTimestamp();
            if (now < Interlocked.Read(ref _nextProjectionFrame))
            {
                return;
            }

            Interlocked.Exchange(
                ref _nextProjectionFrame,
                now + Stopwatch.Frequency);
        }

        if (_publication.TrySchedule(sceneRt, owner))
        {
            ReportProjectionPreviewState(true);
        }
    }

    private bool CanPublishPreviewFrame(D3D11PreviewSwapchain swapchain)
        => !_disposed && ReferenceEquals(_swapchain, swapchain);

    private void ObservePreviewPublicationFailure(Exception failure)
    {
        ReportProjectionPreviewState(false);
        DiagnosticsLogger.Error(
            nameof(ScenePreviewControl),
            "Preview publication failed: " + failure.GetType().Name
                + ": " + failure.Message);
    }

    private void ReportProjectionPreviewState(bool ready)
    {
        var source = _projectionSource;
        if (source is null)
        {
            return;
        }

        // Exchange returns the previous state, so only transitions are reported; the posted
        // callback checks the state again, so after a quick ready-then-failed pair only the latest
        // state raises the event.
        var state = ready ? 1 : 2;
        if (Interlocked.Exchange(ref _projectionPreviewState, state) == state)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed && ReferenceEquals(_projectionSource, source)
                && Volatile.Read(ref _projectionPreviewState) == state)
            {
                ProjectionPreviewStatusChanged?.Invoke(ready);
            }
        });
    }

    /// <summary>
    /// With a live swapchain, its snapshot is cached and merged with the control's own telemetry;
    /// once retired, the cached snapshot is returned without that merge.
    /// </summary>
    internal PreviewSwapchainTelemetrySnapshot? GetPreviewTelemetrySnapshot()
    {
        var swapchain = _swapchain;
        if (swapchain is null)
        {
            lock (_previewTelemetryLock)
            {
                return _lastPreviewTelemetry;
            }
        }

        var telemetry = swapchain.GetTelemetrySnapshot();
        lock (_previewTelemetryLock)
        {
            _lastPreviewTelemetry = telemetry;
            _lastPreviewTelemetryOwner = swapchain;
        }

        return telemetry with
        {
            ProducerStage = _previewProducerStageTelemetry.Snapshot(),
            ExternalPresent = _previewExternalPresentTelemetry.Snapshot(
                Stopwatch.GetTimestamp()),
            ImportedImageDispose = _previewImportedImageDisposeTelemetry.Snapshot(),
        };
    }

    private void TrackSwapchainDisposal(D3D11PreviewSwapchain swapchain)
    {
        var currentDisposal = ObserveDetachedSwapchainDisposalAsync(swapchain);
        // A successful previous result is simply replaced; otherwise the two are joined so an
        // earlier false stays false, e.g. previous false and current true gives false.
        _swapchainDisposalTask = _swapchainDisposalTask.IsCompletedSuccessfully
            && _swapchainDisposalTask.Result
            ? currentDisposal
            : JoinSwapchainDisposalsAsync(_swapchainDisposalTask, currentDisposal);
    }

    private static async Task<bool> JoinSwapchainDisposalsAsync(
        Task<bool> previous,
        Task<bool> current)
    {
        var results = await Task.WhenAll(previous, current)
            .ConfigureAwait(false);
        return results[0] && results[1];
    }

    /// <summary>
    /// Returns false if disposal throws, the snapshot throws, or any image failed to dispose.
    /// </summary>
    private async Task<bool> ObserveDetachedSwapchainDisposalAsync(
        D3D11PreviewSwapchain swapchain)
    {
        try
        {
            await swapchain.DisposeAsync().ConfigureAwait(false);
                } catch (Exception exception) {
            DiagnosticsLogger.Error(nameof(ScenePreviewControl), exception);
            return false;
        }

        PreviewSwapchainTelemetrySnapshot telemetry;
        try
        {
            telemetry = swapchain.GetTelemetrySnapshot();
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ScenePreviewControl), exception);
            return false;
        }

        lock (_previewTelemetryLock)
        {
            // Updates the cache only if this swapchain is still the most recently retired one.
            if (ReferenceEquals(_lastPreviewTelemetryOwner, swapchain))
            {
                _lastPreviewTelemetry = telemetry;
            }
        }

        return telemetry.ImageDisposeFailureCount == 0;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        _previewResizeDebounceTimer.Stop();
        _previewResizeDebounceTimer.Start();
    }

    private void OnPreviewResizeDebounceTick(object? sender, EventArgs e)
    {
        _previewResizeDebounceTimer.Stop();

        UpdatePreviewTargetSize();
    }

    /// <summary>
    /// Scaling changes apply at once and cancel any pending debounce.
    /// </summary>
    private void OnTopLevelScalingChanged(object? sender, EventArgs e)
    {
        _previewResizeDebounceTimer.Stop();

        UpdatePreviewTargetSize();
    }

    private void UpdatePreviewTargetSize()
    {
        if (_disposed || _renderWidth <= 0 || _renderHeight <= 0)
        {
            return;
        }

        var topLevel = _topLevel ?? TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        // The plan is based on the source size, the on-screen transformed bounds and the render
        // scaling, then stabilized against the current target so small changes do not cause
        // reallocation.
        var plan = PreviewTextureSizePolicy
            .CreatePlan(
                _renderWidth,
                _renderHeight,
                this.GetTransformedBounds(),
                topLevel.RenderScaling);
        plan = PreviewTextureSizePolicy.StabilizePlan(
            _renderWidth,
            _renderHeight,
            _previewTargetWidth,
            _previewTargetHeight,
            plan);

        if (!plan.ShouldAllocate
            || (_previewTargetWidth == plan.Width
                && _previewTargetHeight == plan.Height))
        {
            return;
        }

        _previewTargetWidth = plan.Width;
        _previewTargetHeight = plan.Height;
        var swapchain = _swapchain;
        // An existing swapchain is resized in place; otherwise one is created if the surface,
        // interop and device are ready.
        if (swapchain is not null)
        {
            swapchain.UpdateTargetSize(plan.Width, plan.Height);
            return;
        }

        if (_gpuInterop is not null && _surface is not null && _device is not null)
        {
            _ = TryCreateSwapchainAsync();
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);

        // Keeps the surface visual the same size as the arranged control.
        if (_visual is not null)
        {
            _visual.Size = new Vector2(
                (float)size.Width,
                (float)size.Height);
        }

        return size;
    }

    protected override async void OnAttachedToVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // In portable mode only the portable visual is set up.
        if (IsPortablePreviewConfigured)
        {
            InitializePortableVisual();
            return;
        }

        _disposed = false;
        // Each await below is followed by a check against this generation, so a detach during the
        // await abandons the attach.
        var attachmentGeneration = ++_attachmentGeneration;

        var visual = ElementComposition.GetElementVisual(this);
        if (visual is null)
        {
            ReportProjectionPreviewState(false);
            DiagnosticsLogger.Warn(
                nameof(ScenePreviewControl),
                "Composition visual is unavailable.");
            return;
        }

        var compositor = visual.Compositor;
        try
        {
            // Waits for the previous surface disposal; a false result leaves the control without a
            // surface.
            if (!await _surfaceDisposalTask || !IsCurrentAttachment(attachmentGeneration))
            {
                return;
            }

            var interop = await compositor.TryGetCompositionGpuInterop();
            if (!IsCurrentAttachment(attachmentGeneration))
            {
                return;
            }

            if (interop is null)
            {
                ReportProjectionPreviewState(false);
                DiagnosticsLogger.Warn(
                    nameof(ScenePreviewControl),
                    "GPU interop is unavailable.");
                return;
            }

            // The compositor is stored only after interop is known to exist, which is what
            // AttachDeviceCore checks before creating a swapchain.
            _compositor = compositor;

            try
            {
                CreatePreviewConsumerSurface(compositor, interop);
            }
            catch (Exception exception)
            {
                ReportProjectionPreviewState(false);
                DiagnosticsLogger.Error(
                    nameof(ScenePreviewControl),
                    exception);
                return;
            }

            _topLevel = TopLevel.GetTopLevel(this);
            if (_topLevel is not null)
            {
                _topLevel.ScalingChanged += OnTopLevelScalingChanged;
            }

            LayoutUpdated += OnLayoutUpdated;

            UpdatePreviewTargetSize();

            if (_device is not null)
            {
                _ = TryCreateSwapchainAsync();
            }
        }
        catch (Exception exception)
        {
            ReportProjectionPreviewState(false);
            DiagnosticsLogger.Error(
                nameof(ScenePreviewControl),
                exception);
        }
    }

    private bool IsCurrentAttachment(long generation)
        => !_disposed
        && _attachmentGeneration == generation
        && TopLevel.GetTopLevel(this) is not null;

    private async Task TryCreateSwapchainAsync(bool recovering = false)
    {
        // Waits for a running recovery so the two do not build swapchains at the same time;
        // recovery itself passes true to skip this wait.
        if (!recovering && _consumerRecoveryTask is { IsCompleted: false } recovery)
        {
            await recovery;
        }

        if (_disposed)
        {
            return;
        }

        if (!await EnsurePreviewConsumerSurfaceAsync()
            || _gpuInterop is null
            || _surface is null
            || _device is null)
        {
            return;
        }

        if (_swapchain is not null
            || _previewTargetWidth <= 0
            || _previewTargetHeight <= 0)
        {
            return;
        }

        var device = _device;
        var projectionSource = _projectionSource;
        var surface = _surface;
        var attachmentGeneration = _attachmentGeneration;
        var consumerGeneration = _previewConsumerGeneration;

        // Every value captured above is checked again after awaiting the swapchain disposal, since
        // anything could have been detached or replaced meanwhile.
        if (!await _swapchainDisposalTask
            || _disposed
            || !ReferenceEquals(_device, device)
            || !ReferenceEquals(_projectionSource, projectionSource)
            || !ReferenceEquals(_surface, surface)
            || attachmentGeneration != _attachmentGeneration
            || consumerGeneration != _previewConsumerGeneration
            || _swapchain is not null)
        {
            return;
        }

        D3D11PreviewSwapchain? pendingSwapchain = null;
        try
        {
            var (d3dDevice, immediateContext)
                = device.GetD3D11DeviceContext();

            if (d3dDevice is null || immediateContext is null)
            {
                return;
            }

            var gpuInterop = _gpuInterop;
            var producerStageTelemetry = _previewProducerStageTelemetry;
            var externalPresentTelemetry = _previewExternalPresentTelemetry;
            var importedImageDisposeTelemetry =
                _previewImportedImageDisposeTelemetry;
            Action<
                    Vortice.Direct3D11.ID3D11Texture2D,
                    Vortice.Direct3D11.ID3D11RenderTargetView, int, int>
                stagePreview = projectionSource is null
                    ? device.BlitSceneToPreview
                    : projectionSource.StageCleanPreview;
            // Only the device source gets a pixel probe; a projection source stages through its
            // clean-preview path.
            pendingSwapchain = new D3D11PreviewSwapchain(
                d3dDevice,
                immediateContext,
                gpuInterop,
                surface,
                producerStageTelemetry,
                externalPresentTelemetry,
                importedImageDisposeTelemetry,
                stagePreview!,
                _previewTargetWidth,
                _previewTargetHeight,
                projectionSource is null ? device.PreviewPixelProbe : null,
                OnPreviewConsumerFailure);

            pendingSwapchain.InitializeImages();
            var owner = pendingSwapchain;

            // The swapchain stays in a local until the lease is acquired, so if anything throws it
            // is disposed through TrackSwapchainDisposal.
            var pendingLease = projectionSource is null
                ? device.AcquirePreviewConsumerLease(
                    sceneRt => OnCompositorPresentFrame(sceneRt, owner))
                : projectionSource.AcquireCleanPreview(
                    sceneRt => OnCompositorPresentFrame(sceneRt, owner));

            // The swapchain is published before the lease swap, and any older lease is disposed.
            _swapchain = pendingSwapchain;
            pendingSwapchain = null;
            Interlocked.Exchange(ref _previewConsumerLease, pendingLease)?.Dispose();
        }
        catch (Exception exception)
        {
            if (pendingSwapchain is not null)
            {
                TrackSwapchainDisposal(pendingSwapchain);
            }

            ReportProjectionPreviewState(false);
            DiagnosticsLogger.Error(
                nameof(ScenePreviewControl),
                exception);
        }
    }

    private static async Task<bool> DisposeDetachedSurfaceAsync(
        CompositionDrawingSurface surface,
        Task<bool> swapchainDisposal)
    {
        // If imported-image disposal failed, the surface is left undisposed because images may
        // still reference it.
        if (!await swapchainDisposal)
        {
            DiagnosticsLogger.Error(
                nameof(ScenePreviewControl),
                "Preview surface retained because imported-image disposal failed.");
            return false;
        }

        try
        {
            surface.Dispose();
            return true;
        }
        catch (Exception failure)
        {
            NativeResourceQuarantine.Retain(
                surface,
                failure,
                "WindowsPreviewSurface");
            DiagnosticsLogger.Error(nameof(ScenePreviewControl), failure);
            return false;
        }
    }

    internal async Task DetachCanvasAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        DetachDevice();
        // The disposal tasks are captured before awaiting recovery, so the check covers the
        // retirement this call started.
        var swapchainDisposal = _swapchainDisposalTask;
        var surfaceDisposal = _surfaceDisposalTask;
        await _consumerRecoveryTask;
        var results = await Task.WhenAll(swapchainDisposal, surfaceDisposal);
        if (!results[0] || !results[1])
        {
            throw new InvalidOperationException(
                "Не завершено освобождение GPU-образов или поверхности превью. "
                + "Владельцы сохранены для безопасного завершения.");
        }
    }

    internal async Task AttachCanvasAsync(
        D3D11CompositorDevice device,
        int width,
        int height)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_compositor is null)
        {
            throw new InvalidOperationException(
                "GPU-поверхность превью ещё не готова к подключению.");
        }

        AttachDevice(device, width, height);
        await TryCreateSwapchainAsync();
        // Throws if the new device could not produce both a swapchain and a lease.
        if (_disposed
            || !ReferenceEquals(_device, device)
            || _swapchain is null
            || _previewConsumerLease is null)
        {
            throw new InvalidOperationException(
                "Не удалось подключить превью к новой GPU-поверхности.");
        }
    }

    protected override void OnDetachedFromVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // The portable visual is always retired; in portable mode the Windows teardown below is
        // skipped.
        RetirePortableVisual();
        if (IsPortablePreviewConfigured)
        {
            return;
        }

        _disposed = true;
        _attachmentGeneration++;

        _previewResizeDebounceTimer.Stop();

        LayoutUpdated -= OnLayoutUpdated;

        if (_topLevel is not null)
        {
            _topLevel.ScalingChanged -= OnTopLevelScalingChanged;
        }

        _topLevel = null;

        DetachDevice();
        // The child visual is removed before the surface is handed to disposal, which waits for
        // the swapchain disposal to finish.
        ElementComposition.SetElementChildVisual(this, null);

        if (_visual is not null)
        {
            _visual.Surface = null;
        }

        var retiredSurface = _surface;
        if (retiredSurface is not null)
        {
            _surfaceDisposalTask = DisposeDetachedSurfaceAsync(
                retiredSurface,
                _swapchainDisposalTask);
        }
        _surface = null;
        _visual = null;
        _gpuInterop = null;
        _compositor = null;
    }

    internal void SetProjectionCalibrationOverlay(
        ProjectionCalibrationOverlayState? calibration)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Read only by PublishPortableProjection, so the new overlay takes effect on the next
        // projection publish.
        _projectionCalibrationOverlay = calibration;
    }
}
