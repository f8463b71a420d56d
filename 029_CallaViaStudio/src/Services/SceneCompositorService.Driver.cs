using System.Diagnostics;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService
{
    private readonly Dictionary<IGpuOutputSink, SharedVideoSinkRegistration> _sharedVideoSinkRegistrations =
        new(ReferenceEqualityComparer.Instance);
    private readonly RenderDriverWindowTelemetry _frameTiming = new();
    private Project? _bridgeProject;

    internal SceneCompositorService(ISceneRendererFactory? factory, IElementAudioChains? elementAudio)
        : this(factory, elementAudio, ownedGraphicsOwner: true, applicationOwner: null)
    {
    }

    internal SceneCompositorService(ISceneRendererFactory? factory, IElementAudioChains? elementAudio,
        ApplicationGraphicsOwner graphicsOwner)
        : this(factory, elementAudio, ownedGraphicsOwner: false,
            applicationOwner: graphicsOwner ?? throw new ArgumentNullException(nameof(graphicsOwner)))
    {
    }

    private SceneCompositorService(ISceneRendererFactory? factory, IElementAudioChains? elementAudio,
        bool ownedGraphicsOwner, ApplicationGraphicsOwner? applicationOwner)
    {
        _factory = factory!;
        _elementAudio = elementAudio!;
        _ownsGraphicsOwner = ownedGraphicsOwner;
        // A borrowed owner is the application's shared graphics thread; an own one starts lazily on
        // first use so that a compositor which never renders creates no worker.
        _graphicsOwner = applicationOwner is null
            ? new Lazy<SceneGraphicsOwner>(() => new SceneGraphicsOwner(onWorkerFailure: OnGraphicsOwnerFailure))
            : new Lazy<SceneGraphicsOwner>(() => applicationOwner.Borrow(OnGraphicsOwnerFailure));
        _audioMixDriver = new SceneAudioMixDriver(_scene, false);
        if (factory is D3D11SceneRendererFactory windowsFactory)
        {
            _primaryFactoryOwner = windowsFactory.BindTerminalOwner(
                _disposeCompletion.Task,
                BeginDisposal,
                ValidatePrimaryFactoryJoiningCaller,
                () => _graphicsOwner.IsValueCreated && _graphicsOwner.Value.IsOwnerThread);
        }
        applicationOwner?.AttachCompositor(this);
    }

    internal SceneAudioMixDriver AudioMixDriver => _audioMixDriver;

    /// <summary>The video side of the render driver: the sampling of its registered video sinks.</summary>
    internal SceneVideoMixDriver VideoMixDriver =>
        LazyInitializer.EnsureInitialized(ref field, () => new SceneVideoMixDriver(this));

    internal sealed class SceneVideoMixDriver(SceneCompositorService owner)
    {
        internal VideoSamplingAdmission SamplingAdmission { get; } = new(owner);
    }

    /// <summary>
    /// A sampling epoch lasts while the set of registered video sinks is unchanged; one failure
    /// report is admitted per epoch and later ones in that epoch are refused.
    /// </summary>
    internal sealed class VideoSamplingAdmission(SceneCompositorService owner)
    {
        private long _openedFailureEpoch = -1;

        internal bool TryOpenFailureEpoch()
        {
            long epoch = Volatile.Read(ref owner._videoSinkVersion);
            long opened = Volatile.Read(ref _openedFailureEpoch);
            return opened != epoch
                && Interlocked.CompareExchange(ref _openedFailureEpoch, epoch, opened) == opened;
        }
    }

    /// <summary>Completes once the compositor's disposal has retired every native owner it held.</summary>
    internal Task ApplicationRetirementCompletion => _disposeCompletion.Task;

    internal RenderDriverWindowTelemetry FrameTiming => _frameTiming;

    /// <summary>Raised once per render-driver tick: ownership wait, whole tick, completion time (ns).</summary>
    internal event Action<long, long, long>? StartupRenderTick;

    /// <summary>The Direct3D device of the Windows canvas; null on the portable path.</summary>
    public D3D11CompositorDevice? D3D11Device => (_factory as D3D11SceneRendererFactory)?.CompositorDevice;

    /// <summary>True while the GPU canvas drives a running preview.</summary>
    public bool HasGpuPreview
    {
        get
        {
            using var _ = _previewLifecycleLock.EnterScope();
            return D3D11Device is not null && _renderer is not null && _previewTask is { IsCompleted: false };
        }
    }

    /// <summary>Without a GPU renderer factory the outputs composite on the CPU (Skia) instead.</summary>
    public bool CanUseSoftwareSceneRenderer => _factory is null;

    public void WireAnimationContextSource(Func<SceneItemRenderContext> source) =>
        _animationContextProvider = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>
    /// The text element an editor is typing into is drawn for the operator even where the
    /// program hides it. Only the owner that set an element may clear it.
    /// </summary>
    public void SetPreviewEditingElement(object owner, string? elementId)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (elementId is not null)
        {
            Volatile.Write(ref _previewTextEdit, new PreviewTextEdit(owner, elementId));
            return;
        }
        var current = Volatile.Read(ref _previewTextEdit);
        if (current is not null && ReferenceEquals(current.Owner, owner))
            Interlocked.CompareExchange(ref _previewTextEdit, null, current);
    }

    // ─────────────────────── Bridge and document ───────────────────────

    /// <summary>Binds the scene to the project; an unchanged project and size keeps the bridge.</summary>
    public void EnsureBridge(Project project, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(project);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _bridgeWasRequested = true;
        if (_bridge is not null && ReferenceEquals(_bridgeProject, project)
            && _bridgeWidth == width && _bridgeHeight == height)
            return;
        DisposeBridge();
        var bridge = new SceneGraphBridge(_scene, project, width, height,
            drainAudioMixEpoch: _audioMixDriver.DrainInFlightTicks,
            elementAudio: _elementAudio);
        try { bridge.Initialize(); }
        catch
        {
            bridge.Dispose();
            throw;
        }
        _bridge = bridge;
        _bridgeProject = project;
        _bridgeWidth = width;
        _bridgeHeight = height;
        _scene.InvalidateFrameSourceIdentity();
    }

    private void DisposeBridge()
    {
        var bridge = _bridge;
        _bridge = null;
        _bridgeProject = null;
        bridge?.CloseChecked();
    }

    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _activeDocument = document;
        // A bridge requested before the document arrived follows it at the size it was asked for.
        if (_bridgeWasRequested && _bridgeWidth > 0 && _bridgeHeight > 0)
            EnsureBridge(document.Project, _bridgeWidth, _bridgeHeight);
        RefreshFrameIdentityDocumentSubscription();
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!ReferenceEquals(_activeDocument, document)) return;
        if (ReferenceEquals(_bridgeProject, document.Project)) DisposeBridge();
        _activeDocument = null;
        RefreshFrameIdentityDocumentSubscription();
    }

    // ─────────────────────── Renderer ───────────────────────

    public Task<bool> EnsureRendererAsync(int width, int height, int sceneWidth, int sceneHeight) =>
        EnsureInitialCanvasRendererAsync(width, height, sceneWidth, sceneHeight);

    /// <summary>Blocking form for output threads; never call it from the graphics owner.</summary>
    public bool EnsureRenderer(int width, int height, float baseWidth, float baseHeight) =>
        EnsureInitialCanvasRendererAsync(width, height, baseWidth, baseHeight).GetAwaiter().GetResult();

    private ISceneRenderer PrepareCanvasCandidate(D3D11SceneRendererFactory owner, int width, int height)
    {
        var baseWidth = _baseWidth > 0 ? _baseWidth : width;
        var baseHeight = _baseHeight > 0 ? _baseHeight : height;
        return owner.TryCreate(_scene, width, height, baseWidth, baseHeight)
            ?? throw new InvalidOperationException($"The canvas renderer could not be created at {width}x{height}.");
    }

    private void PublishCanvasRenderer(ISceneRenderer? renderer, int width, int height)
    {
        using var _ = _initLock.EnterScope();
        var previous = _renderer;
        if (previous is not null && !ReferenceEquals(previous, renderer))
            _scene.ItemRemoved -= previous.EvictItemCaches;
        if (renderer is not null)
        {
            _scene.ItemRemoved -= renderer.EvictItemCaches;
            _scene.ItemRemoved += renderer.EvictItemCaches;
        }
        _renderer = renderer;
        _width = width;
        _height = height;
        _initialized = renderer is not null;
        // A new canvas starts its warm-up again so no output sees a half-loaded frame.
        _driverWarmupComplete = false;
        _driverWarmupTicks = 0;
    }

    private async Task DisposeRetiredCanvasAsync(D3D11SceneRendererFactory owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Native objects are released on the graphics thread that created them.
        if (_graphicsOwner.IsValueCreated)
            await _graphicsOwner.Value.ScheduleAsync(owner.Dispose, CancellationToken.None).ConfigureAwait(false);
        else
            owner.Dispose();
        _retiredCanvasOwners.Remove(owner);
    }

    private async Task RetirePrimaryFactoryAsync()
    {
        Exception? failure = null;
        ISceneRenderer? renderer;
        using (_initLock.EnterScope())
        {
            renderer = _renderer;
            _renderer = null;
            _initialized = false;
        }
        if (renderer is not null)
        {
            _scene.ItemRemoved -= renderer.EvictItemCaches;
            try
            {
                if (_graphicsOwner.IsValueCreated)
                    await _graphicsOwner.Value.ScheduleAsync(renderer.Dispose, CancellationToken.None).ConfigureAwait(false);
                else
                    renderer.Dispose();
            }
            catch (Exception error) { failure = MergeTerminalFailure(failure, error); }
        }
        try { await DrainLocalFactoryBeforeTerminalTransitionAsync().ConfigureAwait(false); }
        catch (Exception error) { failure = MergeTerminalFailure(failure, error); }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void OnGraphicsOwnerFailure(Exception failure)
    {
        // The graphics thread is gone: the driver stops for good and callers see the cause.
        var merged = MergeTerminalFailure(Volatile.Read(ref _renderDriverFailure), failure);
        Volatile.Write(ref _renderDriverFailure, merged);
        DiagnosticsLogger.Error(nameof(SceneCompositorService), failure);
    }

    private void EnterRendererOwnershipScope() => s_rendererOwnershipScopeOwner = this;

    private void ExitRendererOwnershipScopeAndRelease()
    {
        if (ReferenceEquals(s_rendererOwnershipScopeOwner, this)) s_rendererOwnershipScopeOwner = null;
        _rendererOwnership.Release();
    }

    private void ThrowIfCurrentThreadOwnsRenderer(string operation)
    {
        if (ReferenceEquals(s_rendererOwnershipScopeOwner, this)
            || Volatile.Read(ref _renderThreadId) == Environment.CurrentManagedThreadId)
            throw new InvalidOperationException($"{operation} cannot wait while the current thread owns the canvas renderer.");
    }

    private bool IsExpectedPreviewCancellation(OperationCanceledException cancellation) =>
        cancellation is not GpuRecoveryShutdownWonException && cancellation.CancellationToken.IsCancellationRequested;

    private bool IsOrdinaryRenderCancellation(OperationCanceledException cancellation) =>
        cancellation is not GpuRecoveryShutdownWonException
        && (_disposed || cancellation.CancellationToken.IsCancellationRequested);

    private bool AllVideoSourcesReady()
    {
        var items = _scene.GetSnapshot();
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].Video is { } video && video.FrameVersion <= 0) return false;
        }
        return true;
    }

    // ─────────────────────── Video sinks ───────────────────────

    internal OutputSinkLease<IGpuOutputSink> RegisterVideoSink(IGpuOutputSink sink, string? name = null,
        OutputMediaAdmissionGate? mediaAdmission = null, OutputRuntimeMetricsSession? runtimeMetrics = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var lease = new OutputSinkLease<IGpuOutputSink>(
            string.IsNullOrWhiteSpace(name) ? sink.GetType().Name : name, sink, null, mediaAdmission, runtimeMetrics);
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            _videoSinks.Add(lease);
            _videoSinkVersion++;
        }
        return lease;
    }

    /// <summary>
    /// Stops a lease: it accepts no more frames and is removed from the driver. A lease still in
    /// flight when the timeout ends is kept as draining, so the canvas cannot change under it.
    /// </summary>
    internal OutputSinkLeaseStopResult StopVideoSink(OutputSinkLease<IGpuOutputSink> lease, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(lease);
        using (_videoSinkLock.EnterScope())
        {
            if (_videoSinks.Remove(lease)) _videoSinkVersion++;
        }
        var result = lease.Stop(timeout);
        if (result != OutputSinkLeaseStopResult.Drained)
        {
            using (_videoSinkLock.EnterScope()) _drainingCanvasSinks.Add(lease);
            _ = ObserveCanvasSinkDrainAsync(lease);
        }
        return result;
    }

    /// <summary>One physical lease per shared sink; every registration holds a reference to it.</summary>
    internal IDisposable RegisterSharedVideoSink(IGpuOutputSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        using var _ = _videoSinkLock.EnterScope();
        ThrowIfCanvasReconfigurationActive();
        ThrowIfRenderDriverFailed();
        if (!_sharedVideoSinkRegistrations.TryGetValue(sink, out var registration))
        {
            registration = new SharedVideoSinkRegistration(
                new OutputSinkLease<IGpuOutputSink>(sink.GetType().Name, sink));
            _sharedVideoSinkRegistrations.Add(sink, registration);
            _sharedVideoSinks.Add(registration.PhysicalLease);
            _videoSinkVersion++;
        }
        registration.ReferenceCount++;
        return new SharedVideoSinkReference(this, registration);
    }

    private void ReleaseSharedVideoSink(SharedVideoSinkRegistration registration)
    {
        var lease = registration.PhysicalLease;
        using (_videoSinkLock.EnterScope())
        {
            if (--registration.ReferenceCount > 0) return;
            _sharedVideoSinkRegistrations.Remove(lease.Sink);
            if (_sharedVideoSinks.Remove(lease)) _videoSinkVersion++;
        }
        if (lease.Stop(TimeSpan.FromSeconds(2)) != OutputSinkLeaseStopResult.Drained)
        {
            using (_videoSinkLock.EnterScope()) _drainingCanvasSinks.Add(lease);
            _ = ObserveCanvasSinkDrainAsync(lease);
        }
    }

    // ─────────────────────── Preview loop (render driver) ───────────────────────

    public void StartPreviewLoop()
    {
        using var _ = _previewLifecycleLock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
        ThrowIfRenderDriverFailed();
        _previewRequested = true;
        _previewIntentWasSpecified = true;
        // A suspended preview resumes when the canvas change ends.
        if (_previewSuspendedForCanvas || _previewTask is not null) return;
        StartPreviewLoopCore();
    }

    /// <summary>Program consumers that are not encoded sinks yet need the render driver to tick.</summary>
    [Flags]
    internal enum ProgramParticipant
    {
        None = 0,
        Projection = 1 << 0,
    }

    /// <summary>
    /// Keeps the render driver running for a participant (projection windows draw from its
    /// frames); a driver suspended for a canvas change starts again when the change ends.
    /// </summary>
    internal void EnableParticipation(ProgramParticipant participant)
    {
        if (participant == ProgramParticipant.None) return;
        using var _ = _previewLifecycleLock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
        ThrowIfRenderDriverFailed();
        _previewRequested = true;
        if (_renderer is null || _previewSuspendedForCanvas || _previewTask is not null) return;
        StartPreviewLoopCore();
    }

    /// <summary>Cancels the render driver and waits for its epoch to end.</summary>
    public void StopPreviewLoop()
    {
        Task? preview;
        CancellationTokenSource? cts;
        using (_previewLifecycleLock.EnterScope())
        {
            _previewRequested = false;
            _previewIntentWasSpecified = true;
            preview = _previewTask;
            cts = _previewCts;
            cts?.Cancel();
        }
        if (preview is null) return;
        ThrowIfCurrentThreadOwnsRenderer(nameof(StopPreviewLoop));
        try { preview.GetAwaiter().GetResult(); }
        catch (OperationCanceledException cancellation) when (IsExpectedPreviewCancellation(cancellation)) { }
        finally
        {
            using var clear = _previewLifecycleLock.EnterScope();
            if (ReferenceEquals(_previewTask, preview) && preview.IsCompleted)
            {
                _previewCts?.Dispose();
                _previewCts = null;
                _previewTask = null;
            }
        }
    }

    /// <summary>Starts one render-driver epoch on the graphics owner; the caller holds the lifecycle lock.</summary>
    private void StartPreviewLoopCore()
    {
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        _previewCts = cts;
        _previewTask = _graphicsOwner.Value.ScheduleAsync(() => RunRenderDriver(token), token,
            IsExpectedPreviewCancellation);
    }

    private void RunRenderDriver(CancellationToken token)
    {
        Volatile.Write(ref _renderThreadId, Environment.CurrentManagedThreadId);
        var generation = _frameTiming.DriverStarted(CanvasFps);
        var sw = Stopwatch.StartNew();
        var frameInterval = TimeSpan.FromSeconds(1.0 / CanvasFps);
        var nextFrame = TimeSpan.Zero;
        var sinkVersion = -1;
        OutputSinkLease<IGpuOutputSink>[] sinks = [];
        OutputSinkLease<IGpuOutputSink>[] admitted = [];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var frameStart = sw.Elapsed;
                var waitStart = Stopwatch.GetTimestamp();
                _rendererOwnership.Wait(token);
                var ownershipWaitNs = (long)((Stopwatch.GetTimestamp() - waitStart) * (1e9 / Stopwatch.Frequency));
                EnterRendererOwnershipScope();
                var rendered = false;
                try
                {
                    // A canvas operation parked for the frame boundary runs before the next frame.
                    Interlocked.Exchange(ref _canvasOwnerOperation, null)?.Execute();
                    using (_videoSinkLock.EnterScope())
                    {
                        if (sinkVersion != _videoSinkVersion)
                        {
                            sinks = [.. _videoSinks, .. _sharedVideoSinks];
                            sinkVersion = _videoSinkVersion;
                        }
                    }
                    if (admitted.Length < sinks.Length) admitted = new OutputSinkLease<IGpuOutputSink>[sinks.Length];
                    _framePreviewEditingElementId = Volatile.Read(ref _previewTextEdit)?.ElementId;
                    var renderer = _renderer;
                    if (renderer is not null)
                    {
                        if (sinks.Length == 0 && _animationContextProvider is { } editorContext)
                            DrivePreviewFrame(renderer, editorContext);
                        else
                            DriveRecordingFrame(renderer, sinks, admitted, sw, frameStart, programSpan: null);
                        _outputClock.AdvanceFrame();
                        rendered = true;
                    }
                    DriveCalibrationPreview();
                }
                finally { ExitRendererOwnershipScopeAndRelease(); }

                var tickNs = (long)(sw.Elapsed - frameStart).TotalNanoseconds;
                var nowNs = MonotonicClock.NowNs;
                _frameTiming.Record(generation, _driverFrameCount, nowNs, tickNs, rendered, sinks.Length, _driverFrameCount);
                StartupRenderTick?.Invoke(ownershipWaitNs, tickNs, nowNs);

                // Pacing: sleep to the next slot; ticks missed by more than one frame are reported
                // to the outputs as lagged instead of being rendered late.
                nextFrame += frameInterval;
                var now = sw.Elapsed;
                if (now < nextFrame)
                {
                    token.WaitHandle.WaitOne(nextFrame - now);
                }
                else if (now - nextFrame >= frameInterval)
                {
                    var lagged = (long)((now - nextFrame) / frameInterval);
                    _driverLaggedCount += lagged;
                    ReportLaggedToActiveSinks(sinks, lagged);
                    nextFrame = now;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // A failure that escapes a tick is terminal: outputs and callers see it from now on.
            Volatile.Write(ref _renderDriverFailure, MergeTerminalFailure(Volatile.Read(ref _renderDriverFailure), failure));
            NotifyNv12PipelineFailure(sinks, new Nv12PipelineFailure(Nv12PipelineFailureKind.Consume, failure));
            throw;
        }
        finally
        {
            _frameTiming.DriverStopped(generation);
            Volatile.Write(ref _renderThreadId, 0);
        }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>An editor-only frame: the scene at the editor's playback position, no outputs.</summary>
    private void DrivePreviewFrame(ISceneRenderer renderer, Func<SceneItemRenderContext> contextSource)
    {
        try
        {
            var context = contextSource();
            renderer.SetAnimationContext(context);
            renderer.RenderFrame();
            renderer.PresentProjections();
            renderer.DiscardRetainedProgramFrame();
            RenderOperatorPreviewIfRequired(renderer, context);
            renderer.EndFrame(false);
            _previewTickFailures = 0;
            Interlocked.Increment(ref _completedFrameCount);
        }
        catch (OperationCanceledException cancellation) when (IsOrdinaryRenderCancellation(cancellation))
        {
            renderer.DiscardRetainedProgramFrame();
        }
        catch (Exception ex) when (!IsTerminalRenderFailure(ex))
        {
            if (_previewTickFailures++ % CanvasFps == 0)
                DiagnosticsLogger.Error(nameof(SceneCompositorService),
                    $"Preview tick #{_previewTickFailures} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
