/*
 * Builds and rewires the scene-graph capture engine and fans animation and playback state out to
 * every render consumer. The constructor normalizes the canvas, captures optional services,
 * subscribes to mixer, project and playback events, and starts the audio-level notification
 * worker. Initialize then obtains a bridge, creates the property-sync timer and, on Windows,
 * prewarms the encoder cache and GPU renderer. Scene navigation, playback changes and document
 * rebinding push the current scene's animation store and clock state to the shared compositor, the
 * portable Program driver and each registered pipeline under _pipelineLock. Portable preview and
 * projection consumers require the driver to be created on the UI thread before a render-thread
 * registration. Output failures are reported once per output instance, first to a sink and then to
 * the observers.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Business coordinator for scene-graph capture outputs.
/// Owns scene construction via <see cref="SceneGraphBridge"/> and property-sync timer.
/// </summary>
public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable {
    public RecordingScene Scene => _scene;

    /// <summary>
    /// Each scene change runs this handler through the project's SceneNavigated event. When a
    /// playback controller exists, the handler does nothing, and animation state reaches outputs
    /// only through the controller-based paths.
    /// </summary>
    private void OnSceneNavigated(object? sender, SceneNavigationEvent e) {
        if (_playbackController is not null) {
            return;
        }
        var toScene = _project?.CurrentScene;
        // The transition duration comes from the project's resolved transition, or 0 ms with no
        // project. For example, 250 ms prepares every clock for a 250 ms transition without
        // resetting it, while 0 ms prepares and then resets it at once.
        var delay = TimeSpan.FromMilliseconds(
            _project?.ResolveTransition(e.PreviousIndex, e.CurrentIndex, e.Kind).DurationMs ?? 0);
        if (_compositorService?.Renderer is not null) {
            _compositorService.OutputAnimationStore = toScene?.AnimationStore;
            _compositorService.PrepareOutputSceneTransition(delay);
            if (delay <= TimeSpan.Zero) {
                _compositorService.ResetOutputSceneAnimationClock();
            }
        }
        // The driver and registered pipelines are updated under the same lock that guards their
        // creation and registration, so a consumer being added cannot miss the new store.
        lock (_pipelineLock) {
            if (_portableProgramDriver is { } driver) {
                driver.AnimationClock.AnimationStore = toScene?.AnimationStore;
                driver.AnimationClock.PrepareForSceneTransition(delay);
                if (delay <= TimeSpan.Zero) {
                    driver.AnimationClock.ResetSceneAnimationClock();
                }
            }
            foreach (var entry in _registry.Values) {
                var p = entry.Pipeline;
                // Portable-driven pipelines are skipped because they follow the driver's
                // AnimationClock, which was already updated above.
                if (p.IsPortableProgramDriven) {
                    continue;
                }
                p.AnimationStore = toScene?.AnimationStore;
                p.PrepareForSceneTransition(delay);
                if (delay <= TimeSpan.Zero) {
                    p.ResetSceneAnimationClock();
                }
            }
        }
    }

    /// <summary>Returns the portable owner before activating its UI-thread preview registration.</summary>
    internal PortableProgramPreviewRegistration PreparePortableProgramPreview() {
        // The driver must exist before the returned registration is used, because
        // RegisterPortableProgramPreview throws when no driver has been created.
        Dispatcher.UIThread.VerifyAccess();
        GetOrCreatePortableProgramDriver();
        return new(RegisterPortableProgramPreview);
    }

    internal
#pragma warning disable BANNEDSYM007
        (int Width, int Height) PortableCanvasSize
#pragma warning restore BANNEDSYM007
    {
        // The size is read under the pipeline lock. The getter throws ObjectDisposedException once
        // disposal has been requested.
        get
        {
            using (_pipelineLock.EnterScope()) {
                ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
                return (_width, _height);
            }
        }
    }

    internal OutputColorPlan PortableSceneColorPlan
    {
        // Unlike PortableCanvasSize, this getter does not check for a disposal request. It only
        // reads the color plan under the lock.
        get
        {
            using (_pipelineLock.EnterScope()) {
                return _sceneColorPlan;
            }
        }
    }

    /// <summary>
    /// Returns the portable owner's thread-bound factory before activating its UI-thread projection.
    /// </summary>
    internal Func<string, PortableProgramDriver.DisplayRegistration>
        PreparePortableProgramProjection() {
        // Driver creation happens here on the UI thread, and the caller receives the method group
        // to call later from its render thread.
        Dispatcher.UIThread.VerifyAccess();
        GetOrCreatePortableProgramDriver();
        return RegisterPortableProgramProjection;
    }

    private PortableProgramDriver.DisplayRegistration RegisterPortableProgramProjection(
        string editingElementId) {
        // Registration is refused after disposal is requested, while a canvas reconfiguration or
        // its failure is pending, or while GPU recovery admission is open. It also requires the
        // driver created by PreparePortableProgramProjection.
        using (_pipelineLock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            if (_canvasReconfigurationToken is not null ||
                _canvasReconfigurationFailure is not null ||
                _gpuRecoveryAdmission is not null) {
                throw new InvalidOperationException(
                    "Portable projection admission is closed during canvas reconfiguration.");
            }

            var driver = _portableProgramDriver ??
                throw new InvalidOperationException(
                    "Prepare the Program projection owner on the UI thread before registering its render-thread consumer.");
            // Projection displays register with a default first argument and the AuxiliaryProgram
            // audience, unlike preview displays, which go through RegisterOperatorDisplay.
            return driver.RegisterDisplay(
                default,
                SceneRenderAudience.AuxiliaryProgram);
        }
    }

    /// <summary>
    /// Projection feedback belongs to the retained Program transport clock without
    /// entering the shared live/portable UI timeline or authoring its mutable state.
    /// </summary>
    internal SceneItemRenderContext GetPortableProjectionAnimationContext() {
        // The read is lock-free and pairs with the Volatile.Write that publishes the driver in
        // GetOrCreatePortableProgramDriver. A null driver simply falls through to the fallback.
        var driver = Volatile.Read(in _portableProgramDriver);
        if (driver?.TryGetActiveAnimationContext(out var programContext) == true) {
            return programContext.WithAudience(SceneRenderAudience.AuxiliaryProgram);
        }

        var controller = _playbackController;
        // Fallback order: the playback controller's Live context, or else a zero-time Main-phase
        // context with an empty schedule over the driver's current store (null without a driver).
        // Whichever context is used, it is retagged with the AuxiliaryProgram audience.
        var fallbackContext = controller?.BuildRenderContext(SceneRenderAudience.Live) ??
            new SceneItemRenderContext(
                TimeSpan.Zero,
                driver?.AnimationClock.AnimationStore,
                AnimationPhase.Main,
                SceneRenderAudience.Live,
                AnimationSchedule.Empty);
        return fallbackContext.WithAudience(SceneRenderAudience.AuxiliaryProgram);
    }

    internal
#pragma warning disable BANNEDSYM007
        PortableProgramDriver.DisplayRegistration RegisterPortableProgramPreview(
        string editingElementId,
        GeometricCalloutAnchor editingCalloutAnchor = GeometricCalloutAnchor.Nearest)
#pragma warning restore BANNEDSYM007
    {
        // Admission rules match RegisterPortableProgramProjection. The editing element and callout
        // anchor are passed on to the driver's operator display registration.
        using (_pipelineLock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            if (_canvasReconfigurationToken is not null ||
                _canvasReconfigurationFailure is not null ||
                _gpuRecoveryAdmission is not null) {
                throw new InvalidOperationException(
                    "Portable preview admission is closed during canvas reconfiguration.");
            }
            var driver = _portableProgramDriver ??
                throw new InvalidOperationException(
                    "Prepare the Program preview owner on the UI thread before registering its render-thread consumer.");
            return driver.RegisterOperatorDisplay(editingElementId, editingCalloutAnchor);
        }
    }

    /// <summary>Rebinds the engine to another document through the shared compositor bridge.</summary>
    internal void BindProject(Project? project) {
        // Without a project the bridge binding is cleared. With a project, the compositor's shared
        // bridge is used, or null if there is no compositor.
        var bridge = project is null ? null : _compositorService?.Bridge;
        using (_pipelineLock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            // Rebinding is refused when the engine built its own bridge in Initialize, during
            // canvas reconfiguration or GPU recovery, or while any transient lifecycle operation
            // such as Initialize or renderer creation holds an admission slot.
            if (_ownsBridge ||
                _canvasReconfigurationToken is not null ||
                _canvasReconfigurationFailure is not null ||
                _gpuRecoveryAdmission is not null ||
                _transientLifecycleOperations != 0) {
                throw new InvalidOperationException(
                    "Document rebinding requires the shared bridge and stable engine lifecycle.");
            }
            // Rebinding the same project and bridge is a no-op, so routing, event subscriptions
            // and animation clocks are left untouched.
            if (ReferenceEquals(_project, project) && ReferenceEquals(_bridge, bridge)) {
                return;
            }

            // A null project binds a fresh, empty AudioRoutingState rather than keeping the
            // previous document's routing.
            _scene.BindAudioRouting(project?.AudioRoutingState ?? new AudioRoutingState());
            // The SceneNavigated subscription moves from the old project to the new one, so only
            // the bound document drives transitions.
            if (_project is { } previousProject) {
                previousProject.SceneNavigated -= OnSceneNavigated;
            }
            _project = project;
            _bridge = bridge;
            if (project is not null) {
                project.SceneNavigated += OnSceneNavigated;
            }
            // Rebinding applies the new current scene with zero delay. Without a playback
            // controller this resets every clock, and a project with no scenes binds a null store.
            ApplySceneAnimationStore(
                project?.Scenes.Count > 0 ? project.Scenes[project.CurrentSceneIndex] : null,
                TimeSpan.Zero);
        }
    }

    private PortableProgramDriver GetOrCreatePortableProgramDriver() {
        // The whole check-or-create sequence runs under the pipeline lock, so concurrent callers
        // share a single driver. The same admission rules as the registration methods apply.
        using (_pipelineLock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            if (_canvasReconfigurationToken is not null ||
                _canvasReconfigurationFailure is not null ||
                _gpuRecoveryAdmission is not null) {
                throw new InvalidOperationException(
                    "Portable Program admission is closed during canvas reconfiguration.");
            }
            if (_portableProgramDriver is { } existingDriver) {
                return existingDriver;
            }

            var driver = new PortableProgramDriver(
                _scene,
                _width,
                _height,
                60,
                _compositorBackendFactory,
                ResolveSceneSize(),
                _sceneColorPlan);
            var project = _project;
            var currentScene = project?.Scenes.Count > 0
                ? project.Scenes[project.CurrentSceneIndex]
                : null;
            // A new driver starts on the current scene's store and, when a controller exists, on
            // the controller's captured playback state, so it joins an ongoing playback rather
            // than starting from zero.
            driver.AnimationClock.AnimationStore = currentScene?.AnimationStore;
            if (_playbackController is not null) {
                driver.AnimationClock.ApplyPlaybackState(
                    currentScene?.AnimationStore,
                    _playbackController.CapturePlaybackState(),
                    false);
            }
            // The driver is published with a volatile write for the lock-free read in
            // GetPortableProjectionAnimationContext.
            Volatile.Write(ref _portableProgramDriver, driver);
            return driver;
        }
    }

    private void WireAnimationStore(OutputPipeline pipeline) {
        // Portable-driven pipelines take their animation from the driver's clock, so nothing is
        // wired for them.
        if (pipeline.IsPortableProgramDriven) {
            return;
        }
        var project = _project;
        var currentScene = project?.Scenes.Count > 0
            ? project.Scenes[project.CurrentSceneIndex]
            : null;
        var controller = _playbackController;
        // When the shared compositor has a renderer, the compositor's output clock receives the
        // state and the pipeline itself is left unchanged.
        if (_compositorService?.Renderer is not null) {
            if (controller is not null) {
                _compositorService.ApplyOutputPlaybackState(
                    currentScene?.AnimationStore,
                    controller.CapturePlaybackState());
                return;
            }
            _compositorService.OutputAnimationStore = currentScene?.AnimationStore;
            return;
        }
        if (controller is not null) {
            // Without a compositor renderer the pipeline gets the captured playback state now,
            // plus a deferred callback that builds a Live render context when its first frame is
            // rendered.
            pipeline.ApplyPlaybackState(currentScene?.AnimationStore, controller.CapturePlaybackState());
            pipeline.InitializePlaybackOnFirstFrame(
                () => controller.BuildRenderContext(SceneRenderAudience.Live));
            return;
        }
        pipeline.AnimationStore = currentScene?.AnimationStore;
    }

    private void ApplySceneAnimationStore(Scene? scene, TimeSpan transitionDelay) {
        var controller = _playbackController;
        // With a playback controller, all consumers take the controller's captured state, and
        // transitionDelay is ignored.
        if (controller is not null) {
            var state = controller.CapturePlaybackState();
            if (_compositorService?.Renderer is not null) {
                _compositorService.ApplyOutputPlaybackState(scene?.AnimationStore, state);
            }
            using (_pipelineLock.EnterScope()) {
                _portableProgramDriver?.AnimationClock.ApplyPlaybackState(scene?.AnimationStore, state, false);
                foreach (var entry in _registry.Values) {
                    if (entry.Pipeline.IsPortableProgramDriven) {
                        continue;
                    }
                    entry.Pipeline.ApplyPlaybackState(scene?.AnimationStore, state);
                }
            }
            return;
        }

        // Without a controller, the steps match OnSceneNavigated: set the store, prepare the
        // transition, and reset the clock immediately when the delay is zero or negative.
        if (_compositorService?.Renderer is not null) {
            _compositorService.OutputAnimationStore = scene?.AnimationStore;
            _compositorService.PrepareOutputSceneTransition(transitionDelay);
            if (transitionDelay <= TimeSpan.Zero) {
                _compositorService.ResetOutputSceneAnimationClock();
            }
        }
        using (_pipelineLock.EnterScope()) {
            if (_portableProgramDriver is { } driver) {
                driver.AnimationClock.AnimationStore = scene?.AnimationStore;
                driver.AnimationClock.PrepareForSceneTransition(transitionDelay);
                if (transitionDelay <= TimeSpan.Zero) {
                    driver.AnimationClock.ResetSceneAnimationClock();
                }
            }
            foreach (var entry in _registry.Values) {
                var p = entry.Pipeline;
                if (p.IsPortableProgramDriven) {
                    continue;
                }
                p.AnimationStore = scene?.AnimationStore;
                p.PrepareForSceneTransition(transitionDelay);
                if (transitionDelay <= TimeSpan.Zero) {
                    p.ResetSceneAnimationClock();
                }
            }
        }
    }

    public SceneGraphCaptureEngine(
        Project project,
        int width,
        int height,
        RecorderSettings? settings = null,
        StreamingSettings? streamingSettings = null,
        Action<Action>? uiDispatch = null,
        ISceneRendererFactory? rendererFactory = null,
        IAudioMixerService? audioMixerService = null,
        IVirtualCameraManager? vcamManager = null,
        AnimationPlaybackController? playbackController = null,
        SceneCompositorService? compositorService = null,
        INdiRuntime? ndiRuntime = null,
        INdiOutputSenderFactory? ndiSenderFactory = null,
        ICompositorBackendFactory? compositorBackendFactory = null,
        OutputColorPlan? sceneColorPlan = null) {
        _project = project;
        // Normalize once here so GPU renderer, HW MFT encoder, libx264, and VCAM
        // all agree. Defensive: D3D11VideoProcessor requires even dims for NV12.
        var requestedWidth = width > 0 ? width : 1920;
        var requestedHeight = height > 0 ? height : 1080;
        var (normalizedWidth, normalizedHeight) =
            CallaVia.Studio.Engine.Output.OutputResolutionPlan.NormalizeNv12Dimensions(
                requestedWidth,
                requestedHeight);
        _canvasResolution = new CanvasResolution(normalizedWidth, normalizedHeight);
        // The warning compares the engine's stored width and height against the requested values
        // and is logged only when normalization changed them.
        if (_width != requestedWidth || _height != requestedHeight) {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                $"Canvas {requestedWidth}x{requestedHeight} normalized once to NV12-safe {_width}x{_height} before renderer/encoder creation.");
        }
        _settings = settings ?? new RecorderSettings();
        // An explicit color plan wins; otherwise one is resolved from the recorder's Hdr10Output
        // setting.
        _sceneColorPlan = sceneColorPlan ?? OutputColorPlan.Resolve(_settings.Hdr10Output);
        _streamingSettings = streamingSettings ?? new StreamingSettings();
        _uiDispatch = uiDispatch;
        _rendererFactory = rendererFactory;
        _compositorBackendFactory = compositorBackendFactory;
        _audioMixerService = audioMixerService;
        // Master volume and master bus are optional capabilities of the mixer; each field is null
        // when the mixer does not implement that interface.
        _masterVolumeNotifier = audioMixerService as IAudioMixerMasterVolumeNotifier;
        _masterBus = audioMixerService as IAudioMixerMasterBus;
        _vcamManager = vcamManager;
        _playbackController = playbackController;
        _compositorService = compositorService;
        _ndiRuntime = ndiRuntime;
        // A caller-supplied sender factory takes precedence; otherwise one is built only when an
        // NDI runtime was given.
        _ndiSenderFactory = ndiSenderFactory ?? (ndiRuntime is null
            ? null
            : new NdiOutputSenderFactory(ndiRuntime));
        // When a compositor service is present, its scene is reused so both render from the same
        // RecordingScene.
        _scene = compositorService?.Scene ?? new RecordingScene();
        if (_masterVolumeNotifier is not null) {
            _masterVolumeNotifier.MasterVolumeChanged += OnMasterVolumeChanged;
        }
        if (_masterBus is not null) {
            // The scene is seeded from the bus's current limiter and monitor values before
            // subscribing, so it matches the bus even if no change event ever fires.
            _scene.ProgramLimiterEnabled = _masterBus.ProgramLimiterEnabled;
            _scene.MonitorProgram = _masterBus.MonitorProgram;
            _masterBus.ProgramLimiterEnabledChanged += OnProgramLimiterEnabledChanged;
            _masterBus.MonitorProgramChanged += OnMonitorProgramChanged;
            _masterBus.ProgramLoudnessResetRequested += OnProgramLoudnessResetRequested;
        }
        // Capacity 1 with DropOldest coalesces bursts of level signals into at most one pending
        // item, and writers never block. The single reader is the worker started on the next line.
        _audioLevelNotificationSignal = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1) {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false
            });
        // The worker runs on the thread pool from construction on, independent of Initialize.
        _audioLevelNotificationWorker = Task.Run(ProcessAudioLevelNotificationsAsync);
        // The project is checked for null here even though the parameter type is non-nullable,
        // because a null argument is still possible at runtime.
        if (_project is not null) {
            _project.SceneNavigated += OnSceneNavigated;
        }
        if (_playbackController is not null) {
            _playbackController.PlaybackChanged += OnPlaybackChanged;
        }
    }

    /// <summary>
    /// These four handlers forward mixer and master-bus notifications straight to the shared
    /// RecordingScene, on whatever thread raised them.
    /// </summary>
    private void OnMonitorProgramChanged(bool enabled) {
        _scene.MonitorProgram = enabled;
    }

    private void OnProgramLimiterEnabledChanged(bool enabled) {
        _scene.ProgramLimiterEnabled = enabled;
    }

    private void OnProgramLoudnessResetRequested() {
        _scene.RequestProgramLoudnessReset();
    }

    private void OnMasterVolumeChanged(float volume) {
        _scene.MasterVolume = volume;
    }

    private void OnPlaybackChanged(object? sender, EventArgs e) {
        if (_playbackController is null) {
            return;
        }
        // The store is read from the project's current scene on each call, and the state comes
        // from the controller's PlaybackState property rather than a captured snapshot.
        var store = _project?.CurrentScene?.AnimationStore;
        var state = _playbackController.PlaybackState;
        if (_compositorService?.Renderer is not null) {
            _compositorService.ApplyOutputPlaybackState(store, state);
        }
        lock (_pipelineLock) {
            // The Program driver remains the sole advance/reset owner. Never cycle its phase independently.
            _portableProgramDriver?.AnimationClock.ApplyPlaybackState(store, state, false);
            foreach (var entry in _registry.Values) {
                if (entry.Pipeline.IsPortableProgramDriven) {
                    continue;
                }
                entry.Pipeline.ApplyPlaybackState(store, state);
            }
        }
    }

    /// <summary>Creates and initializes D3D11+D2D contexts off the calling thread when possible.</summary>
    public void Initialize() {
        // The admission slot is held for the rest of the method and released on exit. Initialize
        // throws if admission is already closed.
        using var initializationSlot = TryBeginTransientLifecycleOperation()
            ?? throw new InvalidOperationException("Capture engine initialization admission is closed.");
        var project = _project;

        // A compositor's bridge is used without taking ownership. Otherwise the engine builds,
        // initializes and owns its own bridge, and BindProject then refuses to rebind.
        if (_compositorService?.Bridge is not null) {
            _bridge = _compositorService.Bridge;
            _ownsBridge = false;
        }
        else if (project is not null) {
            _bridge = new SceneGraphBridge(
                _scene,
                project,
                _width,
                _height,
                drainAudioMixEpoch: DrainAudioReadEpochs,
                elementAudio: _audioMixerService as IElementAudioChains);
            _bridge.Initialize();
            _ownsBridge = true;
        }
        else {
            throw new InvalidOperationException("Project is required for SceneGraphBridge");
        }

        // Periodic property sync.
        _propertySyncTimer = new System.Timers.Timer(60) { AutoReset = true };
        // Timer callbacks run on a pool thread. With a UI dispatcher the sync is marshalled
        // through it; without one, the sync runs directly on the timer thread.
        _propertySyncTimer.Elapsed += (_, _) => {
            if (_uiDispatch is not null) {
                _uiDispatch(() => {
                    _bridge?.SyncContentPropertiesFromUI();
                    SyncAudioChannelProperties();
                });
            }
            else {
                _bridge?.SyncContentPropertiesFromUI();
                SyncAudioChannelProperties();
            }
        };

        if (OperatingSystem.IsWindows()) {
            // Warm the hardware encoder cache and the GPU renderer off-thread.
            using var prewarmGate = _pipelineLock.EnterScope();
            if (!_engineDisposeRequested) {
                var prewarmTask = Task.Run(() => {
                    try {
                        // The background work takes its own admission slot, because the one held
                        // by Initialize is released when Initialize returns. If admission is
                        // closed, the prewarm is skipped.
                        using var prewarmAdmission = TryBeginTransientLifecycleOperation();
                        if (prewarmAdmission is null) {
                            return;
                        }
                        var canvasW = _width;
                        var canvasH = _height;
                        // A non-positive configured frame rate falls back to 60 for the prewarm.
                        var frameRate = _settings.FrameRate > 0 ? _settings.FrameRate : 60;
                        AvcodecRecordingOutput.PrewarmHwCache(
                            canvasW,
                            canvasH,
                            frameRate);
                        EnsureGpuRendererCore();
                    }
                    catch (Exception ex) {
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"HW prewarm failed: {ex}");
                    }
                });
                // A completed earlier prewarm is replaced; a pending one is combined with the new
                // one through WhenAll, so anyone waiting observes both.
                _initializationPrewarmTask = _initializationPrewarmTask.IsCompleted
                    ? prewarmTask
                    : Task.WhenAll([_initializationPrewarmTask, prewarmTask]);
            }
        }
    }

    /// <summary>Uses the current scene's authored metadata, falling back to the canvas size.</summary>
    private Size2D ResolveSceneSize() {
        // With no project or no scenes, the canvas size is used. Otherwise the current scene's
        // authored size is returned, even if it differs from the canvas.
        var project = _project;
        var currentScene = project?.Scenes.Count > 0
            ? project.Scenes[project.CurrentSceneIndex]
            : null;
        if (currentScene is null) {
            return new Size2D(_width, _height);
        }
        return currentScene.Metadata.Size;
    }

    /// <summary>
    /// Creates the GPU renderer on demand, sized by the scene's authored size as well as the output canvas.
    /// </summary>
    private void EnsureGpuRenderer() {
        // Callers outside initialization need their own admission slot, and this method throws
        // when admission is closed.
        using var rendererSlot = TryBeginTransientLifecycleOperation()
            ?? throw new InvalidOperationException("Capture renderer initialization admission is closed.");
        EnsureGpuRendererCore();
    }

    private void EnsureGpuRendererCore() {
        // A failed render driver is rethrown both before and after taking the lock. The unlocked
        // null check is a fast path, and the check is repeated under _rendererLock so only one
        // renderer is assigned.
        _compositorService?.ThrowIfRenderDriverFailed();
        if (_gpuRenderer is not null) return;
        if (_compositorService is null && _rendererFactory is null) return;
        using (_rendererLock.EnterScope()) {
            _compositorService?.ThrowIfRenderDriverFailed();
            if (_gpuRenderer is not null) {
                return;
            }
            if (_compositorService is null && _rendererFactory is null) {
                return;
            }

            var sceneSize = ResolveSceneSize();
            var sceneWidth = (float)sceneSize.Width;
            var sceneHeight = (float)sceneSize.Height;
            // Renderer lifetime follows the published scene and export canvases, not
            // independent mutable UI size observations. A shared compositor allocates
            // surfaces at exactly this canvas size, so a mismatch is a hard invariant.
            if (_compositorService is not null) {
                if (!_compositorService.EnsureRenderer(
                    _width,
                    _height,
                    sceneWidth,
                    sceneHeight)) {
                    // If the shared compositor cannot bind a renderer but allows software
                    // rendering, the method returns with _gpuRenderer still null, so a later call
                    // tries again.
                    if (_compositorService.CanUseSoftwareSceneRenderer) {
                        return;
                    }
                    var (surfaceWidth, surfaceHeight) = _compositorService.RenderSize;
                    throw new InvalidOperationException(
                        $"Media renderer could not bind {_width}x{_height}; active surface is {surfaceWidth}x{surfaceHeight}. Recreate the capture service and renderer " +
                        "before starting the output.");
                }
                // A successful bind that publishes no renderer is treated as an error instead of
                // leaving _gpuRenderer null.
                _gpuRenderer = _compositorService.Renderer ??
                    throw new InvalidOperationException(
                        $"Media renderer reported successful {_width}x{_height} initialization " +
                        "without publishing a surface.");
            }
            else {
                // The factory result is stored as returned. If it yields null, the next call
                // repeats the attempt.
                _gpuRenderer = _rendererFactory!.TryCreate(
                    _scene,
                    _width,
                    _height,
                    sceneWidth,
                    sceneHeight);
            }
        }
    }

    internal static long SelectInitialVcamTimestampBase(
        long currentTimestampNs,
        Nv12ReadbackResult readback) {
        // The earlier of the two timestamps is chosen only when the readback is ready. For
        // example, current 5,000 ns and readback 4,000 ns give 4,000 ns; a readback that is not
        // ready gives 5,000 ns.
        return readback.IsReady
            ? Math.Min(currentTimestampNs, readback.Metadata.TimestampNs)
            : currentTimestampNs;
    }

    private static Exception CreateNv12PipelineException(
        string output,
        Nv12PipelineFailure failure) {
        // Only the GpuUnavailable kind gets the device message; every other kind reports a render
        // or conversion failure. Either way the original failure exception becomes the inner
        // exception.
        return new InvalidOperationException(failure.Kind == Nv12PipelineFailureKind.GpuUnavailable
            ? $"{output}: NV12 conversion device unavailable; video output cannot continue."
            : $"{output}: NV12 render/conversion failed; video output cannot continue.",
            failure.Exception);
    }

    /// <summary>
    /// Returns a retained capture-engine callback. The callback deliberately captures
    /// value data and service delegates, not the owner, so completing output work
    /// can cross the asynchronous owner boundary without recreating a self-reference
    /// cycle.
    /// </summary>
    internal static Action<Exception> CreateAttributedTerminalRoute(
        int outputId,
        Action<int, Exception> reportTerminal) {
        // Zero or negative ids are rejected before the closure is built, so every returned route
        // reports against a published output id.
        if (outputId <= 0) {
            throw new ArgumentOutOfRangeException(
                nameof(outputId),
                outputId,
                "Terminal output route requires a published positive output id.");
        }
        ArgumentNullException.ThrowIfNull(reportTerminal);

        // The closure captures only the id and the report delegate, and hands each failure to
        // TerminalEventDispatcher.Notify with a fixed context label.
        return failure => {
            TerminalEventDispatcher.Notify(
                reportTerminal,
                outputId,
                failure,
                "attributed terminal route");
        };
    }

    /// <summary>
    /// Installs both independent terminal delivery surfaces atomically. Publication
    /// transfers ownership to the caller: invocation is possible after this method
    /// returns, and release precedes engine disposal.
    /// </summary>
    internal void SetTerminalFailureHandlers(
        Action<int, Exception> recordingHandler,
        Action<int, Exception> streamingHandler) {
        ArgumentNullException.ThrowIfNull(recordingHandler);
        ArgumentNullException.ThrowIfNull(streamingHandler);

        // If installing the streaming handler throws, the recording handler just installed is
        // cleared before rethrowing, so the pair is installed together or not at all.
        _recordingTerminalSink.Set(recordingHandler);
        try {
            _streamingTerminalSink.Set(streamingHandler);
        }
        catch {
            _recordingTerminalSink.Clear(recordingHandler);
            throw;
        }
    }

    internal void SetRecordingCompletionHandler(
        Action<RecordingOutputCompletion> handler) {
        _recordingCompletionSink.Set(handler);
    }

    private void ReportRecordingTerminal(OutputInstance instance, int outputId, Exception failure) {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(failure);
        // TryMarkTerminalFailure gates delivery, so a second failure on the same instance is
        // dropped.
        if (!instance.TryMarkTerminalFailure(failure)) {
            return;
        }

        // The already-owned drain thread owns this channel; it does not create
        // terminal-delivery contention on the view-model path that tears down the
        // engine. Follow the configured terminal observer with the independent log.
        _recordingTerminalSink.Notify(outputId, failure);
        TerminalEventDispatcher.NotifyObservers(
            RecordingError,
            outputId,
            failure,
            "scene-graph recording terminal observer");
    }

    private void ReportStreamingTerminal(OutputInstance instance, int outputId, Exception failure) {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(failure);
        // Streaming failures use the same once-per-instance gate before being passed to the sink
        // and the observers.
        if (!instance.TryMarkTerminalFailure(failure)) {
            return;
        }

        NotifyStreamingTerminal(outputId, failure);
    }

    private void NotifyStreamingTerminal(int outputId, Exception failure)
    {
        // The configured sink is notified first, then the StreamingError observers.
        _streamingTerminalSink.Notify(outputId, failure);
        TerminalEventDispatcher.NotifyObservers(
            StreamingError,
            outputId,
            failure,
            "scene-graph streaming terminal observer");
    }

    private void ReportActiveAudioSourceTerminal(
        IAudioChannel channel,
        Exception failure,
        string context) {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentException.ThrowIfNullOrWhiteSpace(context);

        // Affected outputs are copied under the lock and reported after it is released, so
        // terminal callbacks never run while _pipelineLock is held.
        var outputs = new List<OutputInstance>();
        using (_pipelineLock.EnterScope()) {
            foreach (var entry in _registry.Values) {
                if (entry.Kind is OutputKind.Video or OutputKind.VirtualCamera) {
                    outputs.Add(entry);
                }
            }
        }

        DiagnosticsLogger.Error(
            nameof(SceneGraphCaptureEngine),
            $"Audio source attach failed: channel='{channel.Id}', name='{channel.Name}', " +
            $"context={context}, affectedOutputs={outputs.Count}: {failure}");

        // Video outputs report through their recording terminal gate and throw if they have none.
        // Virtual-camera outputs are reported as streaming terminals.
        foreach (var instance in outputs) {
            if (instance.Kind == OutputKind.Video) {
                // Program media owns its independent recorder's publication gate.
                // Report only that denominator; a later stream fault remains separate.
                (instance.RecordingTerminalGate ?? throw new InvalidOperationException(
                        "A visible recording output has no terminal publication gate.")).Observe(failure);
            }
            else {
                ReportStreamingTerminal(instance, instance.Id, failure);
            }
        }
    }
}
