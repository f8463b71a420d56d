/*
 * Wraps one lazily created SceneGraphCaptureEngine and forwards recording, streaming, virtual
 * camera, NDI, projection and mixer requests to it, relaying its status, progress, failure and
 * completion callbacks through the service's own events and sinks. EnsureSceneGraphEngine creates
 * and initializes the engine under a single lifecycle lock, and then applies any live-audio or
 * projection-spectrum demand recorded before the engine existed. ReconfigureCanvasAsync runs as a
 * transaction: it registers itself, takes a lease from the engine, commits settings through a
 * callback, and on failure either rolls back or keeps the lease and blocks engine creation and
 * project switching. DisposeAsync waits for any reconfiguration in flight, then lets one caller
 * dispose the engine while concurrent callers await that same attempt.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.Ndi;
namespace CallaVia.Studio.Engine;

public class MediaCaptureService : IAsyncDisposable, IVirtualCameraCapture {

    private Project? _project;
    private readonly IAudioMixerService? _audioMixerService;
    private SceneGraphCaptureEngine? _sgEngine;
    private bool _sgInitialized;
    private bool _disposeRequested;
    private bool _disposed;
    /// <summary>
    /// Non-null only while a DisposeAsync initiator runs; concurrent disposers await its task
    /// instead of disposing the engine again. It is reset to null after success or failure, so a
    /// failed disposal can be retried by a later call.
    /// </summary>
    private TaskCompletionSource? _disposeAttempt;
    /// <summary>
    /// Non-null while ReconfigureCanvasAsync is in flight. EnsureSceneGraphEngine, BindProject and
    /// a second ReconfigureCanvasAsync refuse to run while it is set, and DisposeAsync awaits its
    /// task before disposing.
    /// </summary>
    private TaskCompletionSource? _canvasReconfiguration;
    /// <summary>
    /// Lease kept from a reconfiguration that neither completed nor confirmed its cleanup; the next
    /// ReconfigureCanvasAsync reuses it instead of acquiring a new one, and DisposeAsync disposes
    /// it.
    /// </summary>
    private SceneGraphCaptureEngine.CanvasReconfigurationLease? _retainedCanvasLease;
    /// <summary>
    /// True after a failed reconfiguration left unconfirmed state; engine creation and project
    /// binding throw until a later ReconfigureCanvasAsync completes, which recomputes this flag as
    /// false.
    /// </summary>
    private bool _canvasReconfigurationBlocked;
    /// <summary>
    /// Each demand flag records what callers asked for, and its applied partner records whether the
    /// matching acquire was issued on the current engine, so acquire and release calls stay paired
    /// and are not repeated.
    /// </summary>
    private bool _liveAudioDemand;
    private bool _liveAudioApplied;
    private bool _projectionSpectrumDemand;
    private bool _projectionSpectrumApplied;
    private readonly ISceneRendererFactory? _rendererFactory;
    private readonly ICompositorBackendFactory? _compositorBackendFactory;
    /// <summary>
    /// Turns requested engine sizes into the size actually used; replaced by CommitCanvasSettings
    /// and restored on a rolled-back reconfiguration, so it is not readonly.
    /// </summary>
    private MediaCanvasResolutionBinding _canvasResolution;
    private readonly Func<(int Width, int Height)>? _configuredCanvasResolution;
    private readonly Func<OutputColorPlan>? _configuredCanvasColorPlan;
    private readonly IVirtualCameraManager? _vcamManager;
    private readonly AnimationPlaybackController? _playbackController;
    private readonly SceneCompositorService? _compositorService;
    private readonly INdiRuntime? _ndiRuntime;
    private readonly INdiOutputSenderFactory? _ndiSenderFactory;
    public SceneGraphCaptureEngine? CaptureEngine => _sgEngine;
    /// <summary>
    /// True only when no reconfiguration is in flight or blocked, no lease is retained, and both
    /// the engine and the compositor report confirmed cleanup; an absent engine or compositor
    /// counts as confirmed.
    /// </summary>
    internal bool CanvasReconfigurationCleanupConfirmed {
        get {
            lock (_sceneGraphLifecycleLock)
                return _canvasReconfiguration is null && !_canvasReconfigurationBlocked && _retainedCanvasLease is null
                       && (_sgEngine?.CanvasReconfigurationCleanupConfirmed ?? true)
                       && (_compositorService?.CanvasReconfigurationCleanupConfirmed ?? true);
        }
    }

    /// <summary>
    /// Records the demand first so a later engine creation can apply it. With demand and no engine,
    /// an engine is created unless neither a project nor a compositor bridge is available; in that
    /// case the demand is only stored until BindProject creates the engine.
    /// </summary>
    public void SetLiveAudioDemand(bool demand) {
        lock (_sceneGraphLifecycleLock) {
            _liveAudioDemand = demand;
            if (demand && _sgEngine is null)
            {
                if (_project is null && _compositorService?.Bridge is null)
                    return;
                // EnsureSceneGraphEngine applies the stored demand itself after Initialize, so
                // returning here skips the explicit apply below.
                EnsureSceneGraphEngine(1920, 1080);
                return;
            }
            // Reached with an existing engine or when demand is false; with no engine,
            // ApplyLiveAudioDemand does nothing, and the flag alone carries the demand forward.
            ApplyLiveAudioDemand();
        }
    }

    /// <summary>
    /// Called under the lifecycle lock. Compares demand with the applied flag, so
    /// SetLiveAudioDemand(true) twice issues one AcquireLiveAudio, and a later false issues exactly
    /// one ReleaseLiveAudio.
    /// </summary>
    private void ApplyLiveAudioDemand() {
        var engine = _sgEngine;
        if (engine is null)
            return;
        if (_liveAudioDemand && !_liveAudioApplied) {
            engine.AcquireLiveAudio();
            _liveAudioApplied = true;
        }
        else if (!_liveAudioDemand && _liveAudioApplied) {
            engine.ReleaseLiveAudio();
            _liveAudioApplied = false;
        }
    }

    public void SetProjectionSpectrumDemand(bool demand) {
        lock (_sceneGraphLifecycleLock) {
            _projectionSpectrumDemand = demand;
            if (demand && _sgEngine is null) {
                if (_project is null && _compositorService?.Bridge is null)
                    return;
                EnsureSceneGraphEngine(1920, 1080);
                return;
            }
            ApplyProjectionSpectrumDemand();
        }
    }

    /// <summary>
    /// Takes its own AcquireLiveAudio, separate from the one in ApplyLiveAudioDemand, and releases
    /// it only when this demand drops, so turning either demand off leaves the other's acquire in
    /// place. Release runs in reverse order: spectrum off first, then audio released.
    /// </summary>
    private void ApplyProjectionSpectrumDemand() {
        var engine = _sgEngine;
        if (engine is null)
            return;
        if (_projectionSpectrumDemand && !_projectionSpectrumApplied) {
            engine.AcquireLiveAudio();
            engine.SetProjectionSpectrumDemand(true);
            _projectionSpectrumApplied = true;
        }
        else if (!_projectionSpectrumDemand && _projectionSpectrumApplied) {
            engine.SetProjectionSpectrumDemand(false);
            engine.ReleaseLiveAudio();
            _projectionSpectrumApplied = false;
        }
    }

    /// <summary>
    /// Mixer notifications go to an engine snapshot read under the lock; with no engine they are
    /// dropped rather than queued.
    /// </summary>
    public void NotifyMixerChannelConfigured(IAudioChannel channel) =>
        GetSceneGraphEngineSnapshot()?.HandleMixerChannelConfigured(channel);

    public void NotifyMixerCaptureGenerationAvailable(IAudioChannel channel) =>
        GetSceneGraphEngineSnapshot()?.HandleMixerCaptureGenerationAvailable(channel);

    public void NotifyMixerCaptureGenerationUnavailable(IAudioChannel channel) =>
        GetSceneGraphEngineSnapshot()?.HandleMixerCaptureGenerationUnavailable(channel);

    public void NotifyMixerChannelRemoving(IAudioChannel channel) =>
        GetSceneGraphEngineSnapshot()?.HandleMixerChannelRemoving(channel);

    public event Action<RecordingStatus>? StatusChanged;
    public event Action<RecordingProgress>? ProgressUpdated;
    public event Action<int, string>? RecordingCompleted;
    public event Action<double>? AudioLevelUpdated;
    public event Action<int, Exception>? RecordingError;
    public event Action<int, Exception>? StreamingError;
    public event Action<int, Exception>? NdiOutputError;
    public event Action? NdiOutputStateChanged;
    /// <summary>
    /// Reads the engine under the lock but queries it outside, so the lock is not held during the
    /// engine's own property access.
    /// </summary>
    public bool IsNdiOutputRunning {
        get {
            SceneGraphCaptureEngine? engine;
            lock (_sceneGraphLifecycleLock) engine = _sgEngine;
            return engine?.IsNdiOutputRunning ?? false;
        }
    }

    private readonly Lock _sceneGraphLifecycleLock = new();
    /// <summary>
    /// Terminal failures and completions go to these sinks, whose handlers are set through
    /// SetTerminalFailureHandlers and SetRecordingCompletionHandler, as well as to the public
    /// events; the dispatcher posts status and completion events and is closed on dispose.
    /// </summary>
    private readonly TerminalFailureSink _recordingTerminalSink = new("capture-service recording terminal");
    private readonly TerminalFailureSink _streamingTerminalSink = new("capture-service streaming terminal");
    private readonly OutputCompletionSink _recordingCompletionSink = new("capture-service recording completion");
    private readonly ObserverEventDispatcher _observerEvents = new(nameof(MediaCaptureService));

    public MediaCaptureService(Project? project = null, ISceneRendererFactory? rendererFactory = null,
                                IAudioMixerService? audioMixerService = null, IVirtualCameraManager? vcamManager = null,
                                AnimationPlaybackController? playbackController = null, SceneCompositorService? compositorService = null,
                                INdiRuntime? ndiRuntime = null, INdiOutputSenderFactory? ndiSenderFactory = null,
                                Func<(int Width, int Height)>? configuredCanvasResolution = null,
                                ICompositorBackendFactory? compositorBackendFactory = null,
                                Func<OutputColorPlan>? configuredCanvasColorPlan = null)
    {
        _project = project;
        _rendererFactory = rendererFactory;
        _compositorBackendFactory = compositorBackendFactory;
        _compositorService = compositorService;
        _configuredCanvasResolution = configuredCanvasResolution;
        _configuredCanvasColorPlan = configuredCanvasColorPlan;
        // Built from the configured resolution delegate and, only when a compositor service
        // exists, a delegate reading its current render size; CommitCanvasSettings rebuilds it the
        // same way.
        _canvasResolution = new MediaCanvasResolutionBinding(
            configuredCanvasResolution,
            compositorService is null ? null : GetActiveRenderResolution);
        _audioMixerService = audioMixerService;
        _vcamManager = vcamManager;
        _playbackController = playbackController;
        _ndiRuntime = ndiRuntime;
        _ndiSenderFactory = ndiSenderFactory;
        // Encoder prewarming is started at construction and not awaited here.
        AvcodecRecordingOutput.PrewarmEncoderAsync();
    }

    /// <summary>
    /// Yields (0, 0) when there is no compositor service, or when it reports no render size.
    /// </summary>
    private (int Width, int Height) GetActiveRenderResolution() =>
        _compositorService?.RenderSize ?? default;

    /// <summary>
    /// Refuses after dispose was requested and while a canvas reconfiguration is in flight or
    /// blocked.
    /// </summary>
    internal void BindProject(Project? project) {
        lock (_sceneGraphLifecycleLock) {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (_canvasReconfiguration is not null || _canvasReconfigurationBlocked) {
                throw new InvalidOperationException(
                    "Canvas reconfiguration must finish before switching documents.");
            }
            // The engine is told first; if its BindProject throws, _project keeps the previous
            // document.
            _sgEngine?.BindProject(project);
            _project = project;
            // While live-audio or projection-spectrum demand is active, the
            // engine is recreated for the newly bound project.
            if (project is not null && _sgEngine is null &&
                (_liveAudioDemand || _projectionSpectrumDemand))
                EnsureSceneGraphEngine(1920, 1080);
        }
    }

    /// <summary>
    /// Returns the existing engine or creates one. With an engine already present, the width,
    /// height and settings are ignored: StartCaptureAsync(1280, 720, 60) after a 1920×1080 engine
    /// exists leaves that engine unchanged and drops its RecorderSettings.
    /// </summary>
    private SceneGraphCaptureEngine EnsureSceneGraphEngine(int width, int height,
                                                            RecorderSettings? settings = null,
                                                            StreamingSettings? streamingSettings = null) {
        lock (_sceneGraphLifecycleLock) {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (_canvasReconfiguration is not null || _canvasReconfigurationBlocked) {
                throw new InvalidOperationException(
                    "Изменяется разрешение рабочей поверхности. Дождитесь завершения или повторите изменение после ошибки.");
            }
            // Resolved on each call, but the result is only used when a new engine is created
            // below.
            var (ew, eh) = _canvasResolution.Resolve(width, height);
            if (_sgEngine is null) {
                _sgEngine = new SceneGraphCaptureEngine(
                _project, ew, eh,
                settings, streamingSettings,
                uiDispatch: action => Avalonia.Threading.Dispatcher.UIThread.Post(action),
                rendererFactory: _rendererFactory,
                audioMixerService: _audioMixerService,
                vcamManager: _vcamManager,
                playbackController: _playbackController,
                compositorService: _compositorService,
                ndiRuntime: _ndiRuntime,
                ndiSenderFactory: _ndiSenderFactory,
                compositorBackendFactory: _compositorBackendFactory,
                sceneColorPlan: _configuredCanvasColorPlan?.Invoke());
                // The forwarding lambdas read the service events when they fire, so subscribers
                // added after engine creation still receive them; only the NDI state handler is
                // unsubscribed on dispose.
                _sgEngine.StatusChanged += ReportRecordingStatus;
                _sgEngine.ProgressUpdated += (p) => ProgressUpdated?.Invoke(p);
                _sgEngine.AudioLevelUpdated += (l) => AudioLevelUpdated?.Invoke(l);
                _sgEngine.SetTerminalFailureHandlers(ReportRecordingTerminal, ReportStreamingTerminal);
                _sgEngine.SetNdiTerminalFailureHandler(ReportNdiTerminal);
                _sgEngine.SetRecordingCompletionHandler(ReportRecordingCompleted);
                _sgEngine.NdiOutputStateChanged += OnNdiOutputStateChanged;
            }
            // Initialization is tracked apart from creation and reset on dispose; demand is
            // applied only after Initialize, so acquires always target an initialized engine.
            if (!_sgInitialized)
            {
                _sgEngine.Initialize();
                _sgInitialized = true;
                ApplyLiveAudioDemand();
                ApplyProjectionSpectrumDemand();
            }
            return _sgEngine;
        }
    }

    /// <summary>
    /// Runs in three phases: register under the lock, let the engine or replaceCanvas run outside
    /// it, then settle under the lock in finally. replaceCanvas must invoke the supplied commit
    /// action exactly once, or the transaction fails.
    /// </summary>
    internal async Task ReconfigureCanvasAsync(int width, int height,
        Func<Action, Task> replaceCanvas, Action commitSettings,
        OutputColorPlan? targetColorPlan = null) {
        ArgumentNullException.ThrowIfNull(replaceCanvas);
        ArgumentNullException.ThrowIfNull(commitSettings);
        (int Width, int Height) originalRenderSize;
        ISceneRenderer? originalRenderer;
        MediaCanvasResolutionBinding originalBinding;
        SceneGraphCaptureEngine.CanvasReconfigurationLease? lease;
        TaskCompletionSource completion;
        SceneGraphCaptureEngine? engine;
        lock (_sceneGraphLifecycleLock) {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (_canvasReconfiguration is not null)
                throw new InvalidOperationException("Изменение разрешения уже выполняется.");
            engine = _sgEngine;
            // A lease retained from an earlier failed attempt is reused, so recovery continues
            // under it. With an engine, a null lease means outputs are starting or stopping, or a
            // color change meets active outputs.
            lease = _retainedCanvasLease ?? engine?.TryAcquireCanvasReconfigurationLease(targetColorPlan);
            if (engine is not null && lease is null)
                throw new InvalidOperationException(
                    "Дождитесь завершения запуска или остановки выходов. Изменение цветового режима требует остановки активных выходов.");
            // Continuations run asynchronously because TrySetResult is called while the lock is
            // held; a waiting DisposeAsync therefore never resumes inside it.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _canvasReconfiguration = completion;
        }
        // Captured after registration, so the finally block can tell whether a failed attempt
        // already changed the render size or renderer.
        originalRenderSize = GetActiveRenderResolution();
        originalRenderer = _compositorService?.Renderer;
        originalBinding = _canvasResolution;
        bool committed = false;
        bool completed = false;
        Exception? outcome = null;
        try {
            if (engine is not null)
                await engine.ReconfigureCanvasAsync(width, height, CommitCanvasSettings, replaceCanvas, lease!, targetColorPlan);
            else
                await replaceCanvas(CommitCanvasSettings);
            // A replaceCanvas that returns without calling the commit action counts as a failure.
            if (!committed)
                throw new InvalidOperationException("The canvas transaction did not commit its settings.");
            completed = true;
        }
        catch (Exception exception) {
            outcome = exception;
        }
        finally {
            lock (_sceneGraphLifecycleLock) {
                // Rollback publishes the previous binding under the same
                // in-flight registration that prevents unrelated mutation.
                if (!committed)
                    _canvasResolution = originalBinding;
                // A rollback is clean only if nothing moved. If replaceCanvas throws before
                // committing and the compositor still reports the original size and renderer,
                // confirms cleanup, and the lease needs no recovery, the flag stays false and the
                // lease is disposed. A failure after commit, or after a renderer swap, blocks and
                // retains the lease.
                var renderSizesDiffer = GetActiveRenderResolution() != originalRenderSize;
                var rendererDiffers = !ReferenceEquals(_compositorService?.Renderer, originalRenderer);
                var cleanupNotConfirmed =
                    committed || (
                        (lease?.RecoveryRequired ?? false) ||
                        (_compositorService?.CanvasReconfigurationCleanupConfirmed ?? true) == false ||
                        renderSizesDiffer || rendererDiffers);
                // A completed transaction always clears the block, whatever the cleanup checks
                // say.
                _canvasReconfigurationBlocked = !completed && cleanupNotConfirmed;
                try {
                    if (_canvasReconfigurationBlocked) {
                        _retainedCanvasLease = lease;
                    } else {
                        lease?.Dispose();
                        _retainedCanvasLease = null;
                    }
                }
                catch (Exception retireException) {
                    // If disposing the lease throws, the service stays blocked with the lease
                    // retained, and this error is combined with any earlier one.
                    _canvasReconfigurationBlocked = true;
                    _retainedCanvasLease = lease;
                    outcome = outcome is null
                        ? retireException
                        : new AggregateException(outcome, retireException);
                }
                finally {
                    // The registration is always cleared and signaled, even when blocked, so
                    // DisposeAsync waiting on it can proceed.
                    _canvasReconfiguration = null;
                    completion.TrySetResult();
                }
            }
        }
        // Rethrown after the lock is released, keeping the original stack trace.
        if (outcome is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcome).Throw();

        // Local commit action handed to the engine or replaceCanvas. committed is set only after
        // commitSettings returns; if commitSettings throws, the new binding is already published,
        // but finally restores originalBinding because committed is still false.
        void CommitCanvasSettings() {
            lock (_sceneGraphLifecycleLock) {
                ObjectDisposedException.ThrowIf(_disposeRequested, this);
                if (committed)
                    throw new InvalidOperationException("Canvas settings have already been committed.");
                _canvasResolution = new MediaCanvasResolutionBinding(
                    _configuredCanvasResolution,
                    _compositorService is null ? null : GetActiveRenderResolution);
                commitSettings();
                committed = true;
            }
        }
    }

    /// <summary>
    /// The sink handler is notified before the public event observers, and each observer runs
    /// through TerminalEventDispatcher under its own label.
    /// </summary>
    private void ReportRecordingTerminal(int outputId, Exception failure) {
        _recordingTerminalSink.Notify(outputId, failure);
        TerminalEventDispatcher.NotifyObservers(
            RecordingError, outputId, failure, "capture-service recording terminal observer");
    }

    private void ReportStreamingTerminal(int outputId, Exception failure) {
        _streamingTerminalSink.Notify(outputId, failure);
        TerminalEventDispatcher.NotifyObservers(
            StreamingError, outputId, failure, "capture-service streaming terminal observer");
    }

    /// <summary>
    /// NDI terminal failures have no sink; only the NdiOutputError observers are told.
    /// </summary>
    private void ReportNdiTerminal(int outputId, Exception failure) =>
        TerminalEventDispatcher.NotifyObservers(
            NdiOutputError, outputId, failure, "capture-service NDI terminal observer");

    /// <summary>
    /// Status is posted through the observer dispatcher rather than raised inline on the engine's
    /// thread.
    /// </summary>
    private void ReportRecordingStatus(RecordingStatus status) =>
        _observerEvents.Post(StatusChanged, status, "recording status");

    private void ReportRecordingCompleted(RecordingOutputCompletion completion) {
        ArgumentNullException.ThrowIfNull(completion);
        _recordingCompletionSink.Notify(completion);
        _observerEvents.Post(RecordingCompleted, completion.OutputId, completion.Path,
            "recording completed");
    }

    /// <summary>
    /// Installs both handlers or neither: if setting the streaming handler throws, the recording
    /// handler just set is cleared again before rethrowing.
    /// </summary>
    internal void SetTerminalFailureHandlers(Action<int, Exception> recordingHandler,
                                             Action<int, Exception> streamingHandler) {
        ArgumentNullException.ThrowIfNull(recordingHandler);
        ArgumentNullException.ThrowIfNull(streamingHandler);
        _recordingTerminalSink.Set(recordingHandler);
        try {
            _streamingTerminalSink.Set(streamingHandler);
        } catch {
            _recordingTerminalSink.Clear(recordingHandler);
            throw;
        }
    }

    internal void SetRecordingCompletionHandler(Action<RecordingOutputCompletion> handler) =>
        _recordingCompletionSink.Set(handler);

    internal bool ClearRecordingCompletionHandler(
        Action<RecordingOutputCompletion> handler) =>
        _recordingCompletionSink.Clear(handler);

    internal void ClearTerminalFailureHandlers(Action<int, Exception> recordingHandler,
                                               Action<int, Exception> streamingHandler) {
        ArgumentNullException.ThrowIfNull(recordingHandler);
        ArgumentNullException.ThrowIfNull(streamingHandler);
        _recordingTerminalSink.Clear(recordingHandler);
        _streamingTerminalSink.Clear(streamingHandler);
    }

    /// <summary>
    /// Only ensures the engine exists; frameRate and adaptiveFps take effect only when this call is
    /// the one that creates it. Completes synchronously.
    /// </summary>
    public Task StartCaptureAsync(int width, int height, int frameRate, bool adaptiveFps = true, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var rSettings = new RecorderSettings { FrameRate = frameRate, AdaptiveFrameRate = adaptiveFps };
        EnsureSceneGraphEngine(width, height, settings: rSettings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops run one after another in this order; an exception from one skips the rest.
    /// </summary>
    public async Task StopCaptureAsync()
    {
        var engine = GetSceneGraphEngineSnapshot();
        if (engine is not null)
        {
            await engine.StopRecordingAsync();
            await engine.StopStreamingAsync();
            await engine.StopVirtualCameraAsync();
            await engine.StopNdiOutputAsync();
        }
    }

    // === Sink management — thin delegates to SceneGraphCaptureEngine ===

    public Task<int> AddRecordingOutput(string outputPath, RecorderSettings settings,
        CancellationToken cancellationToken = default) =>
        AddRecordingOutput(outputPath, settings, cancellationToken, admission: null);

    /// <summary>
    /// Records startup metrics and a probe for every attempt. In finally, an attempt counts as not
    /// started on any exception or a non-positive id; the probe is disposed and the failed metrics
    /// are retained.
    /// </summary>
    internal async Task<int> AddRecordingOutput(
        string outputPath, RecorderSettings settings, CancellationToken cancellationToken,
        RecordingOutputStartAdmission? admission)
    {
        var startup = new RecordingStartupMetrics(outputPath, MonotonicClock.NowNs);
        var probe = new Recording.RecordingStartupProbe(startup, _compositorService);
        bool started = false, nativeStartEntered = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var engine = EnsureSceneGraphEngine(1920, 1080, settings);
            // The encoder follows the platform, as the device and audio registrations do: the
            // Windows avcodec encoder there, the cross-platform FFmpeg encoder everywhere else.
            IVideoEncoder sink = OperatingSystem.IsWindows()
                ? new AvcodecVideoEncoder(outputPath, settings)
                : new FFmpeg.Output.CrossPlatformVideoEncoder(outputPath, settings);
            // Marks that the engine's start was entered; from here on the admission's abort
            // cleanup is no longer completed by this method.
            nativeStartEntered = true;
            var id = await engine.StartRecordingCancellableAsync(
                outputPath, sink, cancellationToken, settings: settings, startup: startup,
                admission: admission).ConfigureAwait(false);
            // An id of zero or less is returned to the caller but treated as a failed start for
            // cleanup.
            started = id > 0;
            return id;
        }
        finally
        {
            if (!started) {
                if (!nativeStartEntered)
                    admission?.CompleteAbortCleanup(true);
                probe.Dispose();
                MetricsExporter.RetainUnattachedRecordingFailure(startup);
            }
        }
    }

    /// <summary>
    /// With no engine there is nothing to stop, and a completed task is returned.
    /// </summary>
    public Task StopRecordingOutputById(int id) => _sgEngine?.StopRecordingByIdAsync(id) ?? Task.CompletedTask;

    /// <summary>
    /// A start stopped before its acceptance point: its start is settled first, then the output is
    /// released through the engine's stop, each step bounded by its grace.
    /// </summary>
    internal async Task SettleAsyncStopThenReleaseOutputAsync(int outputId,
        Task<Services.Recording.RecordingOutputStartSettlement> startSettlement,
        TimeSpan stopFinishGrace, TimeSpan releaseGrace)
    {
        // WaitAsync throws TimeoutException if the settlement exceeds its grace, and the release
        // step is then skipped; the settlement task itself keeps running.
        await startSettlement.WaitAsync(stopFinishGrace).ConfigureAwait(false);
        await StopRecordingOutputById(outputId).WaitAsync(releaseGrace).ConfigureAwait(false);
    }

    /// <summary>
    /// A start that failed after a stop was performed: the engine's stop of that id awaits the
    /// rollback's own stop, so its failure reaches this caller.
    /// </summary>
    internal async Task ObserveStoppedOutputStartFailureAsync(int outputId,
        Task<Services.Recording.RecordingOutputStartSettlement> startSettlement)
    {
        // If the settlement task faults, its exception propagates here and the stop is not issued.
        await startSettlement.ConfigureAwait(false);
        await StopRecordingOutputById(outputId).ConfigureAwait(false);
    }

    /// <summary>
    /// An output that reached its acceptance point is stopped so its file is finalized, within the
    /// drain limit.
    /// </summary>
    internal Task PreserveOutputGraphAfterStartReachedACAsync(int outputId, TimeSpan drainTimeLimit) =>
        StopRecordingOutputById(outputId).WaitAsync(drainTimeLimit);

    /// <summary>
    /// Releases an output that already failed terminally; the engine removes it and, having seen
    /// the failure, publishes no completion for it.
    /// </summary>
    internal Task ReleaseOutputWithoutStoppingAsync(Services.Recording.RecordingOutputReleaseWithoutStopRequest request) =>
        StopRecordingOutputById(request.OutputId);

    /// <summary>
    /// Null when no engine has been created.
    /// </summary>
    public ISubtitleStreamCapable? GetSubtitleSink() => _sgEngine?.GetRecordingSubtitleSink();

    public async Task DisableRecordingAsync()
    {
        if (_sgEngine is not null)
            await _sgEngine.StopRecordingAsync();
    }

    public async Task<int> EnableStreamingAsync(StreamingSettings settings)
    {
        // Zero or negative streaming dimensions fall back to 1920×1080; either size only matters
        // if this call creates the engine.
        var h = settings.StreamingHeight > 0 ? settings.StreamingHeight : 1080;
        var engine = EnsureSceneGraphEngine(settings.StreamingWidth > 0 ? settings.StreamingWidth : 1920,
                                             h,
                                             streamingSettings: settings);
        IVideoEncoder sink = OperatingSystem.IsWindows()
            ? new AvcodecStreamingEncoder(settings)
            : new FFmpeg.Streaming.CrossPlatformStreamingEncoder(settings);
        // A null RTMP URL is passed as an empty string.
        return await engine.StartStreamingAsync(settings.RtmpUrl ?? "", sink, perCallSettings: settings);
    }

    public Task StopStreamingOutputById(int id) => _sgEngine?.StopStreamingByIdAsync(id) ?? Task.CompletedTask;

    public async Task DisableStreamingAsync()
    {
        if (_sgEngine is not null)
            await _sgEngine.StopStreamingAsync();
    }

    public async Task DisableVirtualCameraAsync()
    {
        if (_sgEngine is not null)
            await _sgEngine.StopVirtualCameraAsync();
    }

    /// <summary>
    /// Unlike NDI output, this does not create the engine; without one it yields null and no camera
    /// is added.
    /// </summary>
    public Task<string?> AddVirtualCameraAsync(string displayName,
        int fps = 0, VCamContentSpec? content = null) =>
        _sgEngine is not null
            ? _sgEngine.AddVirtualCameraAsync(displayName, fps, content)
            : Task.FromResult<string?>(null);

    public bool SetVirtualCameraFilters(string channelId, IReadOnlyList<FilterConfig> filters) =>
        _sgEngine?.SetVirtualCameraFilters(channelId, filters) ?? false;

    public bool SetVirtualCameraContent(string channelId, VCamContentSpec content) =>
        _sgEngine?.SetVirtualCameraContent(channelId, content) ?? false;

    public async Task RemoveVirtualCameraAsync(string channelId)
    {
        if (_sgEngine is not null) await _sgEngine.RemoveVirtualCameraAsync(channelId).ConfigureAwait(false);
    }

    public void DeleteVirtualCameraFiles(string displayName) => _sgEngine?.DeleteVirtualCameraFiles(displayName);

    public IReadOnlyList<VCamCameraInfo> VirtualCameras => _sgEngine?.VirtualCameras ?? Array.Empty<VCamCameraInfo>();

    /// <summary>
    /// Creates the engine if needed; width and height only size a newly created engine, and a blank
    /// audio bus id becomes a null selection.
    /// </summary>
    public Task<bool> StartNdiOutputAsync(string sourceName, int width = 1920, int height = 1080, int fps = 30,
        string? audioBusId = null)
        => EnsureSceneGraphEngine(width, height).StartNdiOutputAsync(sourceName, fps,
            string.IsNullOrWhiteSpace(audioBusId) ? null : new AudioOutputSelection(audioBusId));

    public Task StopNdiOutputAsync() => GetSceneGraphEngineSnapshot()?.StopNdiOutputAsync() ?? Task.CompletedTask;

    /// <summary>Возвращает или создаёт SceneGraphCaptureEngine, если ещё нет.</summary>
    public SceneGraphCaptureEngine EnsureEngine(int width = 1920, int height = 1080) => EnsureSceneGraphEngine(width, height);

    // === Projection ===

    /// <summary>Открывает проекцию на указанный монитор.
    /// Если SceneGraphCaptureEngine ещё не создан — создаёт с дефолтными размерами (1920×1080).</summary>
    public void OpenProjection(int monitorIndex, nint hwnd,
                                CallaVia.Studio.Domain.Projection.ProjectionOverlayConfig? overlayConfig,
                                Action? onGpuReleased = null) {
        // Creates the engine at the default 1920×1080 if none exists, subject to the resolution
        // binding.
        var engine = EnsureEngine();
        engine.OpenProjection(monitorIndex, hwnd, overlayConfig, onGpuReleased);
    }

    internal void OpenProjection(int monitorIndex, nint hwnd,
        ProjectionOverlayConfig? overlayConfig, Action? onGpuReleased,
        Action? onGpuAcquired, ProjectionCalibrationOverlayState? calibration = null) {
        var engine = EnsureEngine();
        engine.OpenProjection(monitorIndex, hwnd, overlayConfig, onGpuReleased, onGpuAcquired, calibration);
    }

    public void SetProjectionOverlayConfig(int monitorIndex, CallaVia.Studio.Domain.Projection.ProjectionOverlayConfig? config)
        => _sgEngine?.SetProjectionOverlayConfig(monitorIndex, config);

    public void CloseProjection(int monitorIndex) => _sgEngine?.CloseProjection(monitorIndex);

    public void CloseAllProjections() => _sgEngine?.CloseAllProjections();

    /// <summary>
    /// Starts all four stops together, unlike the one-after-another order in StopCaptureAsync;
    /// WhenAll waits for every stop even if one faults.
    /// </summary>
    public Task DisableAllOutputsAsync()
    {
        var engine = GetSceneGraphEngineSnapshot();
        if (engine is null)
            return Task.CompletedTask;
        return Task.WhenAll(
        [
            engine.StopRecordingAsync(),
            engine.StopStreamingAsync(),
            engine.StopVirtualCameraAsync(),
            engine.StopNdiOutputAsync(),
        ]);
    }

    // === Scene Graph ===

    public CallaVia.Studio.Engine.SceneGraph.RecordingScene? Scene => _sgEngine?.Scene;
    public SceneGraphCaptureEngine? SceneGraphEngine => _sgEngine;

    /// <summary>
    /// Marking disposal before awaiting any reconfiguration makes new engine creation, project
    /// binding and reconfiguration throw from now on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? reconfiguration;
        lock (_sceneGraphLifecycleLock) {
            _disposeRequested = true;
            reconfiguration = _canvasReconfiguration?.Task;
        }
        if (reconfiguration is not null)
            await reconfiguration.ConfigureAwait(false);
        bool initiator = false;
        TaskCompletionSource attempt;
        lock (_sceneGraphLifecycleLock) {
            // Set again under the second lock so the flag holds no matter how the earlier wait
            // ended.
            _disposeRequested = true;
            // A completed disposal makes later calls return at once.
            if (_disposed)
                return;
            if (_disposeAttempt is null) {
                _disposeAttempt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                initiator = true;
            }
            attempt = _disposeAttempt;
        }
        // Non-initiators share the initiator's outcome, including its exception.
        if (!initiator) {
            await attempt.Task.ConfigureAwait(false);
            return;
        }
        // The engine is disposed outside the lock, so lifecycle calls made during its disposal do
        // not block on the lock.
        var engine = GetSceneGraphEngineSnapshot();
        try
        {
            if (engine is not null)
                await engine.DisposeAsync().ConfigureAwait(false);
            lock (_sceneGraphLifecycleLock) {
                // Cleared only if no different engine has been stored meanwhile.
                if (ReferenceEquals(_sgEngine, engine)) {
                    if (engine is not null)
                        engine.NdiOutputStateChanged -= OnNdiOutputStateChanged;
                    _sgEngine = null;
                }
                _sgInitialized = false;
                _liveAudioApplied = false;
                _projectionSpectrumApplied = false;
                // The retained lease is disposed only after the engine's own disposal has
                // finished.
                _retainedCanvasLease?.Dispose();
                _retainedCanvasLease = null;
                _disposed = true;
                _disposeAttempt = null;
            }
            // The observer dispatcher is closed before waiters are released.
            _observerEvents.Close();
            attempt.TrySetResult();
        }
        catch (Exception exception)
        {
            // Clearing the attempt lets a later DisposeAsync become the initiator and retry;
            // _disposeRequested stays true, so the service stays unusable.
            lock (_sceneGraphLifecycleLock) {
                if (ReferenceEquals(_disposeAttempt, attempt))
                    _disposeAttempt = null;
            }
            attempt.TrySetException(exception);
            throw;
        }
    }

    /// <summary>
    /// Reads the engine under the lock so callers get a consistent reference to use outside it.
    /// </summary>
    private SceneGraphCaptureEngine? GetSceneGraphEngineSnapshot() {
        lock (_sceneGraphLifecycleLock)
            return _sgEngine;
    }

    /// <summary>
    /// Invokes each subscriber separately and logs its failure, so one failing subscriber neither
    /// stops the rest nor throws back into the engine that raised the change.
    /// </summary>
    private void OnNdiOutputStateChanged()
    {
        // The delegate is read once, so subscribers added or removed during the loop do not affect
        // this notification.
        var handlers = Volatile.Read(ref NdiOutputStateChanged);
        if (handlers is null)
            return;
        foreach (var handler in handlers.GetInvocationList()) {
            try { ((Action)handler)(); }
            catch (Exception e) {
                Diagnostics.DiagnosticsLogger.Error(
                    nameof(MediaCaptureService), $"NDI state subscriber failed: {e}");
            }
        }
    }
}
