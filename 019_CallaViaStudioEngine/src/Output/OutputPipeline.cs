using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

public sealed class OutputPipeline : IDisposable
{
    /// <summary>
    /// Read by the compositor and by the audio mixer; a Skia compositor also subscribes its cache
    /// eviction to the scene's ItemRemoved event for as long as it lives.
    /// </summary>
    private readonly RecordingScene _scene;
    /// <summary>
    /// Consulted only on the self-driven Skia path; when null, no backend is created and the
    /// compositor is built with a null backend.
    /// </summary>
    private readonly ICompositorBackendFactory? _compositorBackendFactory;
    /// <summary>
    /// Set when compositor or portable channel resources could not be released or may still be in
    /// GPU use; while it is set, RunCompositorLifetime skips disposing them and DisposeCore reports
    /// it as a disposal failure.
    /// </summary>
    private Exception? _compositorCleanupFailure;
    /// <summary>
    /// Non-null only through the renderer constructor, which also sets _useGpuRenderer; with a
    /// renderer the Skia compositor is never created.
    /// </summary>
    private readonly ISceneRenderer? _gpuRenderer;
    /// <summary>
    /// Fixed six slots indexed by track. SetAudioEncoder rejects any index outside them, and
    /// canonical program-audio mode uses slot 0 alone.
    /// </summary>
    private readonly IAudioEncoder?[] _audioEncoders = new IAudioEncoder?[6];
    private readonly AudioMixer _audioMixer;
    private readonly CompositorConfig _config;
    private readonly DropPolicy _dropPolicy;
    private readonly bool _useGpuRenderer;
    /// <summary>
    /// Set at most once before start; the terminal stop flushes it and DisposeCore disposes it.
    /// </summary>
    private IVideoEncoder? _videoEncoder;
    private IProgramFrameNv12Consumer? _programFrameConsumer;
    /// <summary>
    /// The transform fixed when the raw consumer was attached; its output size is the size every
    /// later live transform must keep.
    /// </summary>
    private ProgramFrameTransform? _programFrameTransform;
    /// <summary>
    /// The newest live transform. The TrySet methods and a committed source exchange replace it,
    /// and the compositor reads it at each frame boundary; it is kept apart from
    /// _programFrameTransform so that edits never change the output size.
    /// </summary>
    private ProgramFrameTransform? _latestProgramFrameTransform;
    /// <summary>
    /// When true, slot 0 holds the full Program mix encoder, and the audio loop encodes
    /// GetProgramBuffer instead of the per-track buffers.
    /// </summary>
    private bool _useCanonicalProgramAudio;

    // Portable program-channel CPU conversions performed by the shared
    // compositor. Counters are atomic because diagnostics may read them while
    // the compositor owner publishes progress.
    private long _programConversionCount;
    /// <summary>
    /// Counts deliveries where a share group folded another member's conversion onto this
    /// pipeline's frame; it is read through ProgramSharedConversionCount.
    /// </summary>
    private long _programSharedConversionCount;
    /// <summary>
    /// Created per start. Its token goes to both workers; the terminal stop cancels it first, and
    /// DisposeCore cancels it again before disposing it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds either the dedicated compositor worker or the portable registration's completion. The
    /// stop joins it twice: once for video production and once for owner cleanup.
    /// </summary>
    private Task? _compositorTask;
    /// <summary>
    /// The compositor completes it after initialization or fails it with its first failure; Start
    /// blocks on it before publishing the running state.
    /// </summary>
    private TaskCompletionSource? _compositorReady;
    /// <summary>
    /// Managed thread id of the compositor or portable owner thread, or 0 when none is running;
    /// IsCompositorOwnerThread compares the caller against it.
    /// </summary>
    private int _compositorOwnerThreadId;
    private Task? _audioTask;
    /// <summary>
    /// Created unsignaled in PrepareStartCore and set only when Start publishes the running state,
    /// so neither worker produces media while activation can still fail.
    /// </summary>
    private ManualResetEventSlim? _mediaAdmissionGate;
    /// <summary>
    /// Set before the workers are created, because both loops exit as soon as it turns false; the
    /// stop clears it together with the published flag.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Turned on only after compositor readiness and the monitoring start have succeeded. IsRunning
    /// reports this flag, and the live transform edits are refused while it is false.
    /// </summary>
    private volatile bool _publishedRunning;
    private Action<Exception>? _terminalFailureRoute;
    /// <summary>
    /// The first terminal worker failure sets it to 1, so the route is invoked once; once it is
    /// set, the live transform edits are refused as well.
    /// </summary>
    private int _terminalFailureReported;
    /// <summary>
    /// Test seam read with Volatile.Read at each drain, so a handler installed between drains takes
    /// effect at the next one.
    /// </summary>
    private Action? _audioMixDrainWaitEnteredHandler;
    private Action? _disposeEnteredHandler;
    /// <summary>
    /// Incremented for each replacement generation; it is used only to name the new lease.
    /// </summary>
    private long _audioMixEpochNumber;
    /// <summary>
    /// Set by CloseAudioMixEpoch under the epoch lock; after that, a drain retires the current
    /// lease without installing a new one.
    /// </summary>
    private bool _audioMixEpochClosed;
    private readonly Lock _audioMixEpochLock = new();
    /// <summary>
    /// Tracks the audio loop's tick sequence, so a source exchange can wait for a tick that began
    /// after the generation swap.
    /// </summary>
    private readonly AudioTickProgress _audioTickProgress = new();
    // Identity of the scene generation the audio worker may read; a source
    // exchange replaces it while holding _audioMixEpochLock.
    private OutputSinkLease<object> _audioMixEpoch = new("pipeline-audio-scene-read-0", new object());
    /// <summary>
    /// Wherever both lifecycle locks are taken in this class, _stopLock is entered before
    /// _disposeLock, which keeps the lock order consistent between Start, the setters, the live
    /// edits and the source exchange.
    /// </summary>
    private readonly Lock _stopLock = new();
    private readonly Lock _disposeLock = new();
    /// <summary>
    /// Set by the first Start caller. Later callers wait on its task and then rethrow any stored
    /// start failure.
    /// </summary>
    private TaskCompletionSource? _startCompletion;
    /// <summary>
    /// The failure captured by the owning Start, rethrown to every later Start caller after the
    /// owner completes.
    /// </summary>
    private ExceptionDispatchInfo? _startFailure;
    /// <summary>
    /// The single terminal stop. Once it is set, StopAsync returns it, ConfigureBeforeStart refuses
    /// changes and Start refuses to begin a new run.
    /// </summary>
    private Task? _stopTask;
    /// <summary>
    /// Completed when the start owner has finished its external callbacks, whether or not they
    /// succeeded; the stop waits on it before it stops the monitoring device.
    /// </summary>
    private TaskCompletionSource? _externalStartCompletion;
    /// <summary>
    /// Non-null once Dispose has been requested; ConfigureBeforeStart, Start and the live edits
    /// treat it as a disposal in progress.
    /// </summary>
    private TaskCompletionSource? _disposeCompletion;
    /// <summary>
    /// Identifies the dispose in progress, so a nested Dispose from the same logical flow can
    /// return instead of waiting on itself.
    /// </summary>
    private object? _disposeOwnerToken;
    private ExceptionDispatchInfo? _disposeFailure;
    /// <summary>
    /// Holds a dispose requested from inside this pipeline's own start, stop or compositor work;
    /// Start or the stop completes it once that operation has finished.
    /// </summary>
    private TaskCompletionSource? _deferredDisposeCompletion;
    private object? _deferredDisposeOwnerToken;

    /// <summary>
    /// AsyncLocal values follow the logical call flow, including across awaits, so each owner check
    /// walks the scope chain of the flow that is calling.
    /// </summary>
    private static readonly AsyncLocal<DisposeOwnerScope?> s_disposeOwnerScope = new();
    private static readonly AsyncLocal<StartOwnerScope?> s_startOwnerScope = new();
    private static readonly AsyncLocal<StopOwnerScope?> s_stopOwnerScope = new();

    /// <summary>
    /// Marks a logical flow that is running a dispose; the Parent chain keeps outer scopes visible
    /// to nested checks.
    /// </summary>
    private sealed class DisposeOwnerScope
    {
        /// <summary>
        /// Cleared on exit, so continuations that captured this scope after the dispose finished
        /// are no longer treated as the owner.
        /// </summary>
        private int _active = 1;

        public DisposeOwnerScope(object ownerToken, DisposeOwnerScope? parent)
        {
            OwnerToken = ownerToken;
            Parent = parent;
        }

        internal bool IsActive => Volatile.Read(ref _active) != 0;

        internal object OwnerToken { get; }

        internal DisposeOwnerScope? Parent { get; }

        internal void Deactivate() => Volatile.Write(ref _active, 0);
    }

    /// <summary>
    /// Marks a logical flow inside Start's waiting section for a given pipeline; nested Start or
    /// Dispose calls use it to avoid joining their own activation.
    /// </summary>
    private sealed class StartOwnerScope
    {
        private int _active = 1;

        public StartOwnerScope(OutputPipeline owner, StartOwnerScope? parent)
        {
            Owner = owner;
            Parent = parent;
        }

        internal bool IsActive => Volatile.Read(ref _active) != 0;

        internal OutputPipeline Owner { get; }

        internal StartOwnerScope? Parent { get; }

        internal void Deactivate() => Volatile.Write(ref _active, 0);
    }

    /// <summary>
    /// Marks a logical flow that is running CompleteStopAsync for a given pipeline, which lets
    /// Dispose defer when it is called from within that stop.
    /// </summary>
    private sealed class StopOwnerScope
    {
        private int _active = 1;

        public StopOwnerScope(OutputPipeline owner, StopOwnerScope? parent)
        {
            Owner = owner;
            Parent = parent;
        }

        internal bool IsActive => Volatile.Read(ref _active) != 0;

        internal OutputPipeline Owner { get; }

        internal StopOwnerScope? Parent { get; }

        internal void Deactivate() => Volatile.Write(ref _active, 0);
    }

    /// <summary>
    /// Set to 1 just before the monitoring device's Start is called. StopMonitoringBestEffort
    /// exchanges it back to 0, so a device is stopped at most once, and only when a start was
    /// attempted.
    /// </summary>
    private int _monitoringActivationAttempted;
    private long _videoFrameCount;
    private long _audioFrameCount;
    private long _droppedFrameCount;
    private long _laggedFrameCount;
    /// <summary>
    /// Records accepted frames against the monotonic clock and yields the rate returned by
    /// GetRecordingFrameRate.
    /// </summary>
    private readonly AcceptedFrameRateCounter _acceptedFrameRate = new();
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// Attached at most once through a compare-exchange and read with Volatile.Read at every
    /// report, so the reporting sites need no lock.
    /// </summary>
    private OutputRuntimeMetricsSession? _runtimeMetrics;
    private Action<Nv12FrameMetadata>? _zeroCopyCallback;
    private bool _useZeroCopy;
    private bool _videoDriverDriven;
    private bool _audioDriverDriven;
    private Action<Nv12FrameMetadata>? _gpuVCamCallback;
    private IDisposable? _timerQuantumScope;
    private volatile IAudioPlaybackDevice? _monitoringDevice;
    /// <summary>
    /// Replaced by the driver's clock when a portable driver is attached, so that timeline is
    /// shared instead of being reset at start.
    /// </summary>
    private OutputAnimationClock _outputClock;
    /// <summary>
    /// BuildFrameContext takes and runs it once, on the first frame.
    /// </summary>
    private Func<SceneItemRenderContext>? _initialPlaybackContextSource;
    private OutputScaleFilter? _portableOutputScaleFilter;
    private PortableProgramDriver? _portableProgramDriver;
    private PortableProgramDriver.Registration? _portableProgramRegistration;
    /// <summary>
    /// Canvas size of the current source, as published by the portable channel;
    /// TrySetProgramFrameTransform validates against it and falls back to the configured size when
    /// it is null.
    /// </summary>
    private ProgramSourceGeometry? _programSourceGeometry;
    /// <summary>
    /// True while a source exchange is prepared but not yet committed or disposed; meanwhile every
    /// live transform edit and any second exchange are refused.
    /// </summary>
    private bool _programGeometryReconfiguration;
    /// <summary>
    /// The first stop request from the Program owner exchanges it to 1, so later requests do
    /// nothing.
    /// </summary>
    private int _programOwnerStopRequested;
    /// <summary>
    /// Completed when the Program GPU producer closes; video production counts as finished at that
    /// point even if the owner task is still running its cleanup.
    /// </summary>
    private readonly TaskCompletionSource _programGpuProducerStopped = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Its result is null when the terminal video flush succeeded and holds the failure otherwise;
    /// GPU owners wait for it before they dispose the GPU input.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> _programGpuEncoderReleased = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Raised with a BGRA buffer, the configured width and height, and a capture timestamp; the
    /// same buffer is reused from frame to frame.
    /// </summary>
    public event Action<byte[], int, int, long>? RawFrameReady;
    public SceneAnimationStore AnimationStore
    {
        get => _outputClock.AnimationStore;
        set => _outputClock.AnimationStore = value;
    }

    public void ApplyPlaybackState(
        SceneAnimationStore store,
        AnimationPlaybackState state) => _outputClock.ApplyPlaybackState(store, state, false);

    public void InitializePlaybackOnFirstFrame(
        Func<SceneItemRenderContext> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The source can only be set before start, and BuildFrameContext consumes it on the first
        // frame.
        ConfigureBeforeStart("Animation playback source", () =>
        {
            _initialPlaybackContextSource = source;
        });
    }

    public void ResetSceneAnimationClock() =>
        _outputClock.ResetSceneAnimationClock();

    public void RestartOutputClock(AnimationPhase phase) =>
        _outputClock.RestartPhase(phase);

    public void PrepareForSceneTransition(TimeSpan delay) =>
        _outputClock.PrepareForSceneTransition(delay);

    public AnimationPhase AnimationPhase
    {
        get => _outputClock.AnimationPhase;
        set => _outputClock.AnimationPhase = value;
    }

    public OutputPipeline(RecordingScene scene, CompositorConfig config,
        ICompositorBackendFactory? compositorBackendFactory = null)
    {
        // This constructor selects the self-driven Skia compositor; the mixer is built from the
        // scene with the configured sample rate, channel count and track count.
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _config = config;
        _dropPolicy = config.DropPolicy;
        _useGpuRenderer = false;
        _outputClock = new OutputAnimationClock(config.Fps);
        _compositorBackendFactory = compositorBackendFactory;
        _audioMixer = new AudioMixer(scene, config.SampleRate, config.AudioChannels, config.AudioTrackCount, true);
    }

    public OutputPipeline(RecordingScene scene, CompositorConfig config, ISceneRenderer gpuRenderer)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _config = config;
        _dropPolicy = config.DropPolicy;
        _useGpuRenderer = true;
        _outputClock = new OutputAnimationClock(config.Fps);
        // Differs from the other constructor only in renderer ownership: it sets _useGpuRenderer
        // and requires a renderer, so the compositor thread renders through it.
        _gpuRenderer = gpuRenderer ?? throw new ArgumentNullException(nameof(gpuRenderer));
        _audioMixer = new AudioMixer(scene, config.SampleRate, config.AudioChannels, config.AudioTrackCount, true);
    }

    public void EnableZeroCopyOutput(Action<Nv12FrameMetadata> zeroCopyCallback)
    {
        ArgumentNullException.ThrowIfNull(zeroCopyCallback);
        // Zero-copy output excludes the raw consumer and portable scaling. The checks run inside
        // the configuration lambda under both lifecycle locks, so they see a configuration that no
        // other setter is changing.
        ConfigureBeforeStart("Zero-copy GPU output", () =>
        {
            EnsureNoProgramFrameConsumer("Zero-copy GPU output");
            EnsureNoPortableOutputScale("Zero-copy GPU output");
            _zeroCopyCallback = zeroCopyCallback;
            _useZeroCopy = true;
        });
    }

    public void MarkVideoDriverDriven()
    {
        // Marks the video side as externally driven. PrepareStartCore then creates no compositor
        // task and no readiness signal, and Start has nothing to wait for on the video side.
        ConfigureBeforeStart("Video driver mode", () =>
        {
            EnsureNoProgramFrameConsumer("Video driver mode");
            EnsureNoPortableOutputScale("Video driver mode");
            _videoDriverDriven = true;
        });
    }

    public bool IsVideoDriverDriven => _videoDriverDriven;

    public void MarkAudioDriverDriven()
    {
        // With this flag set, no audio mixing worker starts, even when encoders or a monitoring
        // device are attached.
        ConfigureBeforeStart("Audio driver mode", () => _audioDriverDriven = true);
    }

    /// <summary>
    /// Test seam. Fires on the draining thread after the audio generation has
    /// been replaced and before waiting for its readers to drain.
    /// </summary>
    internal void SetAudioMixDrainWaitEnteredHandler(Action? handler) =>
        Volatile.Write(ref _audioMixDrainWaitEnteredHandler, handler);

    internal void SetDisposeEnteredHandler(Action? handler) =>
        Volatile.Write(ref _disposeEnteredHandler, handler);

    /// <summary>
    /// Replace the accepted audio-source generation and wait for pending old
    /// readers to leave. This is the required sequencing point for source
    /// exchange; it must not be called by an audio worker or an active tick.
    /// </summary>
    internal void DrainInFlightAudioMix() => DrainInFlightAudioMix(null);

    internal void DrainInFlightAudioMix(Action? drainWaitEnteredHandler)
    {
        // The tick counter is read before the swap, so the final wait needs a tick that started
        // after the retired generation stopped accepting.
        var startedTickBeforeTransition = _audioTickProgress.Started;
        OutputSinkLease<object> retiredGeneration;
        using (_audioMixEpochLock.EnterScope())
        {
            // The current lease stops accepting first. A fresh, newly named lease then replaces
            // it, so later ticks acquire the new lease while readers still holding the old one
            // drain.
            retiredGeneration = _audioMixEpoch;
            retiredGeneration.StopAccepting();
            // After CloseAudioMixEpoch no replacement is installed, and the closed lease remains
            // current.
            if (!_audioMixEpochClosed)
            {
                _audioMixEpochNumber++;
                Volatile.Write(
                    ref _audioMixEpoch,
                    new OutputSinkLease<object>($"pipeline-audio-scene-read-{_audioMixEpochNumber}", new object()));
            }
        }
        // Test seams, invoked on the draining thread.
        drainWaitEnteredHandler?.Invoke();
        Volatile.Read(ref _audioMixDrainWaitEnteredHandler)?.Invoke();
        // Blocks with no timeout until readers of the retired lease have released it; calling this
        // from the audio worker or from inside a tick would therefore wait on itself.
        retiredGeneration.WaitForDrain(Timeout.InfiniteTimeSpan);
        // Then wait for a tick that started after the transition, so no
        // audio pass can still read the retired source.
        _audioTickProgress.WaitForTickAfter(startedTickBeforeTransition);
    }

    public void SetTerminalFailureRoute(Action<Exception> terminalFailureRoute)
    {
        ArgumentNullException.ThrowIfNull(terminalFailureRoute);
        ConfigureBeforeStart("Terminal failure route", () =>
        {
            _terminalFailureRoute = terminalFailureRoute;
        });
    }

    public SceneItemRenderContext BuildFrameContext()
    {
        // Interlocked.Exchange hands the initial source to a single caller, so it runs at most
        // once even if two frames build contexts at the same time.
        var initialSource = Interlocked.Exchange(
            ref _initialPlaybackContextSource, null);
        if (initialSource is not null)
        {
            var context = initialSource();
            // When the first context carries a schedule with playback state, the clock adopts that
            // state with Position and InteractionPosition replaced by the context's own times.
            var artifactState = context.Schedule?.PlaybackState;
            if (artifactState is not null)
            {
                _outputClock.ApplyPlaybackState(context.AnimationStore,
                    artifactState with
                    {
                        Position = context.Time,
                        InteractionPosition = context.InteractionTime,
                    }, true);
            }
        }

        // Every call, the first included, returns the clock's context for the current frame after
        // any adoption above.
        return _outputClock.BuildFrameContext();
    }

    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A driver-driven pipeline has no internal compositor that reads the session at start, so
        // it may attach while running; a self-driven pipeline must attach before it starts.
        if (_running && !_videoDriverDriven)
            throw new InvalidOperationException("Runtime metrics must be attached before a self-driven compositor starts.");
        // A second session throws instead of replacing the first, so metrics always go to the
        // session attached first.
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
            throw new InvalidOperationException("Output pipeline already owns a runtime metrics session.");
    }

    public void MarkRecordedFrame() => MarkRecordedFrames(1);

    internal void MarkRecordedFrames(long count)
    {
        // Zero or negative counts throw. Portable deliveries pass their mapped slot count, and the
        // legacy path passes 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        Interlocked.Add(ref _videoFrameCount, count);
        // A single clock read feeds both the rate sampler and the startup first-accepted mark, so
        // the two agree on the time.
        var now = MonotonicClock.NowNs;
        _acceptedFrameRate.Record(count, now);
        Volatile.Read(ref _runtimeMetrics)?.RecordingStartup?.MarkFirstAccepted(now);
    }

    internal double GetRecordingFrameRate() =>
        _acceptedFrameRate.Sample(MonotonicClock.NowNs);

    public void MarkEncodedAudioFrame()
    {
        // Counts one encoded audio interval; the audio loop calls it only when at least one
        // encoder received data.
        Interlocked.Increment(ref _audioFrameCount);
        MetricsExporter.IncrementTotalAudioFrames();
    }

    public void EnableGpuVCamOutput(Action<Nv12FrameMetadata> onFramePresent)
    {
        ArgumentNullException.ThrowIfNull(onFramePresent);
        ConfigureBeforeStart("GPU virtual-camera output", () =>
        {
            EnsureNoProgramFrameConsumer("GPU virtual-camera output");
            EnsureNoPortableOutputScale("GPU virtual-camera output");
            _gpuVCamCallback = onFramePresent;
        });
    }

    public void DisableGpuVCamOutput() =>
        ConfigureBeforeStart("GPU virtual-camera output",
            () => _gpuVCamCallback = null);

    public void SetVideoEncoder(IVideoEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ConfigureBeforeStart("Video encoder ownership", () =>
        {
            EnsureNoProgramFrameConsumer("Video encoder ownership");
            // A second encoder throws instead of replacing the first, so the encoder flushed and
            // disposed at stop is the one that was set first.
            if (_videoEncoder is not null)
                throw new InvalidOperationException(
                    "OutputPipeline already owns a video encoder.");
            _videoEncoder = encoder;
        });
    }

    public void AttachProgramFrameConsumer(
        IProgramFrameNv12Consumer consumer,
        ProgramFrameTransform? transform = null)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        // A raw consumer needs a self-driven Skia pipeline with no encoder, no GPU output and no
        // portable scaling; this is checked now and checked again in PrepareStartCore.
        ConfigureBeforeStart("Raw program-frame consumer", () =>
        {
            EnsureNoProgramFrameConsumer("Raw program-frame consumer");
            ValidateProgramFrameConsumerConfiguration();
            // Without a transform, one of the configured size is built, and every transform is
            // validated against the configured source size.
            transform ??= new ProgramFrameTransform(
                _config.Width, _config.Height, 0, 0, false);
            transform.ValidateSource(_config.Width, _config.Height);
            _programFrameTransform = transform;
            // The start transform and the live transform begin identical; later edits change only
            // the live one.
            Volatile.Write(ref _latestProgramFrameTransform, transform);
            _programFrameConsumer = consumer;
        });
    }

    /// <summary>
    /// Replaces the filters of the live program-frame transform; takes effect
    /// at the next frame boundary. Returns false when the running pipeline
    /// does not accept the edit.
    /// </summary>
    public bool TrySetProgramFrameFilters(IReadOnlyList<FilterConfig> filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        // Both locks are held, so these checks cannot interleave with a stop, a dispose or a
        // geometry exchange that changes the same fields.
        using (_stopLock.EnterScope())
        using (_disposeLock.EnterScope())
        {
            // The edit is refused before Start publishes the running state, after a stop or
            // dispose request, during a source exchange, after a terminal worker failure, without
            // a raw consumer, or after the portable registration was asked to stop.
            if (!_publishedRunning || _stopTask is not null
                || _disposeCompletion is not null || _programGeometryReconfiguration
                || Volatile.Read(ref _terminalFailureReported) != 0
                || _programFrameConsumer is null
                || _portableProgramRegistration?.StopRequested == true)
            {
                return false;
            }

            // Filters are applied to the newest live transform, so successive edits build on each
            // other; the start transform is used only if no live transform was ever written.
            var baseline = Volatile.Read(ref _latestProgramFrameTransform)
                ?? _programFrameTransform;
            var candidate = baseline!.WithFilters(filters);
            Volatile.Write(ref _latestProgramFrameTransform, candidate);
            return true;
        }
    }

    public bool TrySetProgramFrameTransform(ProgramFrameTransform transform)
    {
        ArgumentNullException.ThrowIfNull(transform);
        using (_stopLock.EnterScope())
        using (_disposeLock.EnterScope())
        {
            // A new transform must keep the start transform's output size, so HasSameOutputSize
            // refuses any resize here and the caller gets false.
            if (!_publishedRunning || _stopTask is not null || _disposeCompletion is not null ||
                _programGeometryReconfiguration ||
                Volatile.Read(ref _terminalFailureReported) != 0 ||
                _programFrameConsumer is null || _portableProgramRegistration?.StopRequested == true ||
                !_programFrameTransform!.HasSameOutputSize(transform))
            {
                return false;
            }

            // After a source exchange, the source geometry published by a portable channel can
            // differ from the configured size, so the transform is validated against that geometry
            // first.
            var source = Volatile.Read(ref _programSourceGeometry);
            transform.ValidateSource(source?.Width ?? _config.Width,
                source?.Height ?? _config.Height);
            Volatile.Write(ref _latestProgramFrameTransform, transform);
            return true;
        }
    }

    private void EnsureNoProgramFrameConsumer(string capability)
    {
        if (_programFrameConsumer is not null)
        {
            throw new InvalidOperationException(
                capability + " cannot be combined with an attached raw program-frame consumer.");
        }
    }

    private void ValidateProgramFrameConsumerConfiguration()
    {
        // The raw consumer path needs a Skia compositor under this pipeline's own control, so
        // every other video sink or driver excludes it.
        EnsureNoPortableOutputScale("Raw program-frame consumption");
        if (_useGpuRenderer || _videoDriverDriven || _videoEncoder is not null ||
            _useZeroCopy || _gpuVCamCallback is not null)
        {
            throw new InvalidOperationException(
                "Raw program-frame consumption requires a self-driven Skia pipeline without a video encoder or external GPU output.");
        }
        // The OR of the two sizes is odd when either size is odd. For 1920 × 1080 it is 1976,
        // which is even and passes; for 1921 × 1080 it is 1977, which throws. When both sizes are
        // zero, the parity check is skipped.
        if ((_config.Width | _config.Height) is not 0 && ((_config.Width | _config.Height) & 1) != 0)
            throw new ArgumentException("Raw NV12 program output requires even width and height.");
        // The checked product throws OverflowException when a BGRA frame would not fit in an int:
        // 40000 × 40000 × 4 is 6.4 billion and fails, while 3840 × 2160 × 4 is 33,177,600 and
        // passes.
        _ = checked(_config.Width * _config.Height * 4);
    }

    /// <summary>
    /// Non-null only when the attached video encoder also implements ISubtitleStreamCapable.
    /// </summary>
    public ISubtitleStreamCapable? SubtitleSink => _videoEncoder as ISubtitleStreamCapable;

    public long AudioPtsOffsetNs
    {
        // Read and written directly on the mixer, with no lifecycle check, so it can change while
        // the audio loop is mixing.
        get => _audioMixer.PtsOffsetNs;
        set => _audioMixer.PtsOffsetNs = value;
    }

    public void EnableAudioMonitoring(IAudioPlaybackDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        ConfigureBeforeStart("Audio monitoring ownership", () =>
        {
            if (_monitoringDevice is not null)
                throw new InvalidOperationException(
                    "OutputPipeline already owns an audio monitoring device.");
            _monitoringDevice = device;
        });
    }

    public void DisableAudioMonitoring()
    {
        // The device is detached under the locks, but its Stop runs after they are released, so a
        // slow or re-entrant Stop cannot hold the lifecycle locks.
        IAudioPlaybackDevice? device = null;
        ConfigureBeforeStart("Audio monitoring ownership", () =>
        {
            device = _monitoringDevice;
            _monitoringDevice = null;
        });
        device?.Stop();
    }

    public void SetAudioEncoder(int trackIndex, IAudioEncoder encoder)
    {
        // The unsigned comparison rejects negatives as well: -1 becomes 4294967295, which is not
        // below 6.
        if ((uint)trackIndex >= (uint)_audioEncoders.Length)
            throw new ArgumentOutOfRangeException(nameof(trackIndex));
        ArgumentNullException.ThrowIfNull(encoder);
        ConfigureBeforeStart($"Audio encoder[{trackIndex}] ownership", () =>
        {
            // Per-track mode and canonical mode exclude each other; SetProgramAudioEncoder checks
            // the opposite direction.
            if (_useCanonicalProgramAudio)
                throw new InvalidOperationException(
                    "OutputPipeline already owns a canonical program-audio encoder.");
            if (_audioEncoders[trackIndex] is not null)
                throw new InvalidOperationException(
                    $"OutputPipeline already owns audio encoder[{trackIndex}].");
            _audioEncoders[trackIndex] = encoder;
        });
    }

    /// <summary>
    /// Configures the one full Program mix encoder. Keeping it distinct from
    /// the per-track encoders prevents mixing both modes.
    /// </summary>
    internal void SetProgramAudioEncoder(IAudioEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ConfigureBeforeStart("Canonical program-audio encoder ownership", () =>
        {
            // Every per-track slot must still be empty, so the two modes cannot be combined,
            // whichever is configured first.
            for (var index = 0; index < _audioEncoders.Length; index++)
            {
                if (_audioEncoders[index] is not null)
                    throw new InvalidOperationException(
                        $"OutputPipeline already owns audio encoder[{index}].");
            }
            _audioEncoders[0] = encoder;
            _useCanonicalProgramAudio = true;
        });
    }

    private void ConfigureBeforeStart(string owner, Action mutation)
    {
        // Throws ObjectDisposedException once Dispose has been requested, and
        // InvalidOperationException once Start or StopAsync has run, even if that start failed;
        // the mutation runs with both locks held.
        using (_stopLock.EnterScope())
        using (_disposeLock.EnterScope())
        {
            if (_disposeCompletion is not null)
                throw new ObjectDisposedException(nameof(OutputPipeline));
            if (_startCompletion is not null || _stopTask is not null)
                throw new InvalidOperationException(
                    owner + " must be configured before pipeline start.");
            mutation();
        }
    }

    /// <summary>
    /// Prepares and starts the owned workers. Encoder and device calls run
    /// outside <c>_stopLock</c> and <c>_disposeLock</c>. Only the first caller
    /// owns activation; later callers wait for its outcome.
    /// </summary>
    public void Start()
    {
        // The owner records its outcome in these locals inside _stopLock and acts on them after
        // the lock is released, so no wait or external call runs under the lock.
        ExceptionDispatchInfo? startFailure = null;
        Task? waitForExternalCleanup = null;
        TaskCompletionSource? ownerCompletion = null;
        TaskCompletionSource? stopCompletion = null;
        TaskCompletionSource? externalCompletion = null;
        Task? waitTarget = null;
        using (_stopLock.EnterScope())
        {
            ThrowIfDisposeRequested();
            if (_stopTask is not null)
                throw new InvalidOperationException(
                    "OutputPipeline is a one-shot owner and cannot start a new epoch after StopAsync.");
            // A concurrent caller waits for the owner's completion. A nested call from the owner's
            // own start flow or compositor thread throws instead, because the owner can complete
            // only after that call returns.
            if (_startCompletion is not null)
            {
                // A nested Start from the activating owner would wait on itself.
                if (!_startCompletion.Task.IsCompleted &&
                    (IsLogicalStartOwner() || IsCompositorOwnerThread()))
                {
                    throw new InvalidOperationException(
                        "OutputPipeline Start cannot synchronously join its own provisional activation.");
                }
                waitForExternalCleanup = _startCompletion.Task;
            }
            else
            {
                // The completion is published before preparation, so concurrent callers join this
                // attempt even if it fails.
                ownerCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _startCompletion = ownerCompletion;
                try
                {
                    PrepareStartCore();
                    // Created only when preparation succeeded; StopCoreAsync waits on it before it
                    // stops the monitoring device.
                    externalCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _externalStartCompletion = externalCompletion;
                }
                catch (Exception exception)
                {
                    startFailure = ExceptionDispatchInfo.Capture(exception);
                    // If preparation failed after _running was set, workers may already exist, so
                    // a terminal stop is created here and run once the lock is released.
                    if (_running)
                    {
                        stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        _stopTask = stopCompletion.Task;
                    }
                }
            }
        }

        if (waitForExternalCleanup is not null)
        {
            // Joiners wait on the owner's task, which always completes with a result; the owner's
            // failure is then rethrown from _startFailure.
            waitForExternalCleanup.GetAwaiter().GetResult();
            RethrowStartFailureIfAny();
            return;
        }

        // Waiting for the compositor and starting the monitoring device run
        // outside both lifecycle locks; running state is published only after
        // they have completed.
        if (startFailure is null)
        {
            try
            {
                // The start owner scope lets a Dispose or Start called during the readiness wait
                // or the monitoring callback recognize this start as its own.
                var workerOwner = s_startOwnerScope.Value;
                var owner = new StartOwnerScope(this, workerOwner);
                s_startOwnerScope.Value = owner;
                try
                {
                // Null when the video side is driver-driven. Otherwise it blocks until the
                // compositor has finished initializing, or rethrows the compositor's failure.
                _compositorReady?.Task.GetAwaiter().GetResult();
                // If a stop or failure canceled the token during the wait, activation is aborted
                // here.
                _cts!.Token.ThrowIfCancellationRequested();

                var monitoringDevice = _monitoringDevice;
                if (monitoringDevice is not null)
                {
                    // Marked before Start is called, so a Start that throws still gets a matching
                    // Stop during the terminal stop.
                    Volatile.Write(ref _monitoringActivationAttempted, 1);
                    InvokeExternalCallback(monitoringDevice.Start,
                        "audio monitoring Start");
                }
                }
                finally
                {
                    owner.Deactivate();
                    s_startOwnerScope.Value = workerOwner;
                    // Completed in the finally, so the terminal stop's wait for external callbacks
                    // cannot hang when readiness or the monitoring start failed.
                    externalCompletion!.TrySetResult();
                }

                using (_stopLock.EnterScope())
                using (_disposeLock.EnterScope())
                {
                    // A dispose requested during activation cancels it; the catch below then
                    // routes into the terminal stop.
                    if (_disposeCompletion is not null)
                        throw new OperationCanceledException(
                            "OutputPipeline start was canceled by a disposal request.");
                    if (_stopTask is null)
                    {
                        // Running is published and the gate opened only if no stop was requested
                        // while the locks were released; both workers stay blocked on the gate
                        // until this point.
                        _publishedRunning = true;
                        _mediaAdmissionGate!.Set();
                        if (_portableProgramRegistration is not null)
                        {
                            // Sink readiness is recorded in the startup metrics only for the
                            // portable path, at the same moment the gate opens.
                            Volatile.Read(ref _runtimeMetrics)?.RecordingStartup?
                                .MarkSinkReady(MonotonicClock.NowNs);
                        }
                        // Publish the running flag first, then wake the
                        // portable owner. Without a registration this is a no-op.
                        _portableProgramRegistration?.Activate();
                        ownerCompletion!.TrySetResult();
                        return;
                    }
                    // A stop created while activation ran outside the locks takes precedence;
                    // Start joins that stop and reports an interruption.
                    waitTarget = _stopTask;
                }

                // Stop won the handoff race; join its cleanup below.
                startFailure = ExceptionDispatchInfo.Capture(
                    new InvalidOperationException(
                        "OutputPipeline start was interrupted by a terminal stop request."));
            }
            catch (Exception exception)
            {
                // Any activation failure becomes the start failure. An existing stop is joined;
                // otherwise a new stop is created when workers were prepared.
                startFailure = ExceptionDispatchInfo.Capture(exception);
                using (_stopLock.EnterScope())
                {
                    if (_stopTask is not null)
                        waitTarget = _stopTask;
                    else if (_running)
                    {
                        stopCompletion = new TaskCompletionSource(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        _stopTask = stopCompletion.Task;
                        waitTarget = _stopTask;
                    }
                }
            }
        }

        // A stop created by this failed start is run by this start and joined below.
        if (stopCompletion is not null)
        {
            // Run the terminal stop this failed start created.
            _ = CompleteStopAsync(stopCompletion);
            waitTarget = stopCompletion.Task;
        }

        if (waitTarget is not null)
        {
            try
            {
                // Joining synchronously means Start returns only after the workers have quiesced
                // and the encoders have been flushed.
                waitTarget.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // The initialization fault remains the caller's primary
                // exception; the join failure is only logged.
                DiagnosticsLogger.Error("Pipeline",
                    $"Terminal join failed after {startFailure!.SourceException.GetType().Name}: {exception}");
            }
        }

        // A Dispose called from inside this start was deferred, and it runs now. It passes false,
        // so that dispose waits for the terminal stop itself.
        CompleteDeferredDisposeIfRequested(stopAlreadyJoined: false);

        // The failure is stored before the owner completion is set, so joiners woken by the
        // completion see the failure.
        using (_stopLock.EnterScope())
            _startFailure = startFailure;
        ownerCompletion!.TrySetResult();
        // Reached on every failing path, because the successful path returned earlier inside the
        // lock.
        startFailure!.Throw();
    }

    private void RethrowStartFailureIfAny()
    {
        ExceptionDispatchInfo? failure;
        using (_stopLock.EnterScope())
            failure = _startFailure;
        failure?.Throw();
    }

    private void PrepareStartCore()
    {
        // Configuration is validated again at start, because setters run in different orders can
        // combine modes that no single setter saw together; for example, zero-copy output enabled
        // after a portable driver was attached is refused only here.
        if (_portableOutputScaleFilter is not null)
            ValidatePortableOutputScaleConfiguration();
        if (_portableProgramDriver is not null)
        {
            if (_useGpuRenderer || _videoDriverDriven || _useZeroCopy ||
                _gpuVCamCallback is not null)
            {
                throw new InvalidOperationException(
                    "Portable Program attachment cannot be combined with another video driver.");
            }
            _portableProgramDriver.ValidateConfiguration(_scene, _config);
        }
        if (_programFrameConsumer is not null)
        {
            ValidateProgramFrameConsumerConfiguration();
        }
        DiagnosticsLogger.Log("Pipeline",
            $"Start: {_config.Width}x{_config.Height}@{_config.Fps} drop={_dropPolicy}");

        _cts = new CancellationTokenSource();
        _mediaAdmissionGate = new ManualResetEventSlim(initialState: false);
        // Running is set before the workers start, because both loops exit as soon as it is false.
        _running = true;
        // The stopwatch measures run time for the stop log. The clock reset that follows is
        // skipped for driver-driven and portable pipelines, which keep their own timelines.
        _elapsed.Start();
        // A portable driver owns its own clock.
        if (!_videoDriverDriven && _portableProgramDriver is null)
            _outputClock.ResetForNewSession();
        // The timer scope is held for the whole run and released by the terminal stop, or by
        // DisposeCore if it is still set.
        _timerQuantumScope = WinHighResTimer.Acquire();

        if (!_videoDriverDriven)
        {
            _compositorReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var compositorToken = _cts.Token;
            // The portable driver runs the compositor on its own thread; its registration's
            // completion serves as the compositor task, so the stop joins it the same way.
            if (_portableProgramDriver is not null)
            {
                _portableProgramRegistration =
                    _portableProgramDriver.Register(this, compositorToken, _compositorReady);
                _compositorTask = _portableProgramRegistration.Completion;
            }
            else
            {
                // The Skia or renderer path gets a dedicated thread, and the token is captured so
                // the worker never reads a later _cts.
                _compositorTask = DedicatedOutputWorker.Start(
                    () => RunCompositorWorker(compositorToken));
            }
        }
        var hasAudioClients = false;
        if (!_audioDriverDriven)
        {
            // A monitoring device alone is enough to run the audio mixer.
            hasAudioClients = _monitoringDevice is not null;
            // Without a monitoring device, any attached encoder slot starts the mixer; with
            // neither, no audio worker runs and the stop has nothing to join.
            if (!hasAudioClients)
            {
                for (var index = 0; index < _audioEncoders.Length; index++)
                {
                    if (_audioEncoders[index] is not null) { hasAudioClients = true; break; }
                }
            }
        }

        if (hasAudioClients)
        {
            var audioToken = _cts.Token;
            // The audio worker is wrapped so that any failure other than the pipeline's own
            // cancellation is routed as terminal; RunCompositorWorker wraps the compositor in the
            // same way.
            _audioTask = DedicatedOutputWorker.Start(() =>
                RunWorkerWithTerminalRoute(() => AudioMixLoop(audioToken), nameof(AudioMixLoop), audioToken));
        }
    }

    /// <summary>
    /// Blocks the calling worker until Start publishes the running state; cancelling the pipeline
    /// token ends the wait with OperationCanceledException.
    /// </summary>
    private void WaitForMediaAdmission(CancellationToken cancellationToken)
    {
        (_mediaAdmissionGate ?? throw new InvalidOperationException(
                "OutputPipeline media admission gate was not prepared."))
            .Wait(cancellationToken);
    }

    private void ThrowIfDisposeRequested()
    {
        using (_disposeLock.EnterScope())
        {
            if (_disposeCompletion is not null)
                throw new ObjectDisposedException(nameof(OutputPipeline));
        }
    }

    internal void FreezeVideoAdmission()
    {
        // Only encoders that implement the terminal admission interface are fenced; other encoders
        // are left unchanged.
        if (_videoEncoder is IVideoEncoderTerminalAdmission terminal)
            InvokeExternalCallback(terminal.FreezeVideoAdmission, "video terminal admission fence");
    }

    public Task StopAsync()
    {
        TaskCompletionSource? ownerCompletion = null;
        Task owner;
        using (_stopLock.EnterScope())
        {
            if (_stopTask is not null)
            {
                // Re-entrant stops from encoder callbacks would wait for their
                // own worker scope. Return the one terminal owner instead.
                owner = _stopTask;
            }
            else
            {
                // The first caller creates the stop. If _running was never set, the stop completes
                // at once and no cleanup runs.
                ownerCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _stopTask = ownerCompletion.Task;
                owner = _stopTask;
                if (!_running) ownerCompletion.TrySetResult();
            }
        }

        // Repeated and already finished stops return the same task without doing more work.
        if (owner.IsCompleted) return owner;

        if (ownerCompletion is not null)
        {
            // On the compositor thread, the stop moves to the thread pool, because it joins the
            // compositor task and the compositor cannot wait for itself.
            if (IsCompositorOwnerThread())
            {
                // On the compositor thread, run the stop elsewhere so the
                // worker does not wait for itself.
                _ = Task.Run(() => CompleteStopAsync(ownerCompletion));
            }
            else
            {
                // On any other thread, the stop runs synchronously until its first incomplete
                // await and then continues asynchronously; callers observe it through the returned
                // task.
                _ = CompleteStopAsync(ownerCompletion);
            }
        }
        return owner;
    }

    private async Task CompleteStopAsync(TaskCompletionSource completion)
    {
        // The stop owner scope is active only while StopCoreAsync runs, so a Dispose called from
        // encoder or worker callbacks during the stop defers.
        var previousScope = s_stopOwnerScope.Value;
        var currentScope = new StopOwnerScope(this, previousScope);
        s_stopOwnerScope.Value = currentScope;
        Exception? terminalFailure = null;
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            terminalFailure = exception;
        }
        finally
        {
            currentScope.Deactivate();
            s_stopOwnerScope.Value = previousScope;
        }

        // Stop only joins/quiesces the pipeline. Invoke any Dispose request
        // deferred while this owner was already on the callback stack. Failure
        // remains attached to the public stop completion.
        try
        {
            // Passes true because the deferred dispose must not wait for this stop, which
            // completes only after this method returns.
            CompleteDeferredDisposeIfRequested(stopAlreadyJoined: true);
        }
        catch (Exception exception)
        {
            // When both the stop and the deferred dispose fail, both failures reach the stop task;
            // a lone failure passes through unchanged.
            terminalFailure = terminalFailure is null
                ? exception
                : new AggregateException("OutputPipeline stop and deferred dispose both failed.",
                    terminalFailure, exception);
        }

        if (terminalFailure is null) completion.TrySetResult();
        else completion.TrySetException(terminalFailure);
    }

    private async Task StopCoreAsync()
    {
        // Clearing both flags first makes the loops end at their next check and makes the live
        // edits refuse.
        _publishedRunning = false;
        _running = false;
        // The token is captured before Cancel, so the joins can tell the pipeline's own
        // cancellation apart from a foreign one.
        CancellationToken pipelineToken = _cts?.Token ?? default;
        _cts?.Cancel();

        // Failures from every phase are collected, so each later phase still runs. Video
        // production, joined next, ends when the compositor task ends or the Program GPU producer
        // closes, whichever happens first.
        List<Exception>? terminalFailures = null;

        // The compositor (producer) must quiesce before the audio mixer
        // and the encoders below are flushed. Flushing or disposing a native
        // encoder while a worker still uses it is forbidden.
        var compositorFailure = await JoinWorkerAsync(
                WaitForVideoProductionAsync(_compositorTask),
                _portableProgramDriver is null ? nameof(CompositorLoop) : "PortableProgramChannel",
                10_000,
                pipelineToken)
            .ConfigureAwait(false);
        if (compositorFailure is not null)
            (terminalFailures ??= []).Add(compositorFailure);

        // Audio is joined after video, so the encoder flushes below begin only once both producers
        // are quiescent.
        var audioMixFailure = await JoinWorkerAsync(
                _audioTask, nameof(AudioMixLoop), 10_000, pipelineToken)
            .ConfigureAwait(false);
        if (audioMixFailure is not null)
            (terminalFailures ??= []).Add(audioMixFailure);

        // Workers are terminal. Release their admission gate and the timer
        // quantum, then flush the encoders.
        Exception videoReleaseFailure = new InvalidOperationException(
            "Video encoder terminal flush did not complete.");
        // The release failure starts as a not-completed error, so if anything before the video
        // flush throws, GPU owners see an unacknowledged release and keep their resources.
        List<Exception>? encoderFlushFailures;
        try
        {
            // The gate is disposed only now, after both workers that wait on it have finished.
            DisposeOwnedResourceBestEffort(_mediaAdmissionGate, "media admission gate",
                ref terminalFailures);
            _mediaAdmissionGate = null;
            _timerQuantumScope?.Dispose();
            _timerQuantumScope = null;
            _elapsed.Stop();

            // Flushing happens while the encoders are still owned; disposing them is left to
            // DisposeCore.
            encoderFlushFailures = FlushEncodersBestEffort(
                out videoReleaseFailure);
            if (encoderFlushFailures is not null)
            {
                terminalFailures ??= [];
                terminalFailures.AddRange(encoderFlushFailures);
            }
        }
        catch (Exception exception)
        {
            (terminalFailures ??= []).Add(exception);
        }
        finally
        {
            // The portable GPU owner waits for this outcome before it
            // releases its GPU resources.
            _programGpuEncoderReleased.TrySetResult(videoReleaseFailure);
            // The portable driver is woken after the release outcome has been published.
            _portableProgramDriver?.Wake();
        }

        // Join the compositor's own cleanup once more after the encoders
        // have been released.
        var cleanupFailure = await JoinWorkerAsync(
                _compositorTask, "Program graphics owner cleanup", 10_000, pipelineToken)
            .ConfigureAwait(false);
        // Both joins of the compositor task can return the same exception object, and the
        // reference check keeps it from being reported twice.
        if (cleanupFailure is not null
            && !ReferenceEquals(cleanupFailure, compositorFailure))
        {
            (terminalFailures ??= []).Add(cleanupFailure);
        }

        // Let the start owner's external callbacks finish before the
        // monitoring device is stopped.
        await GetExternalStartCallbackCompletion()
            .ConfigureAwait(false);
        // Monitoring is stopped last, after the start owner's external callbacks have finished, so
        // Stop cannot overlap Start on the device.
        var monitoringFailure = StopMonitoringBestEffort();
        if (monitoringFailure is not null)
            (terminalFailures ??= []).Add(monitoringFailure);

        DiagnosticsLogger.Log("Pipeline",
            $"Stop: video={_videoFrameCount} audio={_audioFrameCount} dropped={_droppedFrameCount} " +
            $"lagged={_laggedFrameCount} elapsed={_elapsed.Elapsed} " +
            $"terminalFailures={terminalFailures?.Count ?? 0}");

        // A single failure is rethrown with its original stack; several failures are wrapped in
        // one AggregateException.
        if (terminalFailures is { Count: > 0 })
        {
            if (terminalFailures.Count == 1)
                ExceptionDispatchInfo.Capture(terminalFailures[0]).Throw();
            throw new AggregateException(
                "One or more output workers or encoders failed during terminal stop.",
                terminalFailures);
        }
    }

    private List<Exception>? FlushEncodersBestEffort(
        out Exception videoReleaseFailure)
    {
        List<Exception>? failures = null;
        // Starts as the not-completed error and is cleared only after the video flush returns.
        videoReleaseFailure = new InvalidOperationException(
            "Video encoder terminal flush did not complete.");
        // Only after both producer workers are quiescent may the video
        // encoder drain its admission before the audio encoders flush.
        if (_videoEncoder is IVideoEncoderAudioFlushBarrier flushBarrier)
        {
            // The barrier lets the video encoder drain its admission before the audio flushes. If
            // it fails, the failure is recorded and the audio flushes still run.
            try
            {
                InvokeExternalCallback(flushBarrier.PrepareForAudioFlush,
                    "video encoder audio-flush barrier");
            }
            catch (Exception failure)
            {
                failures ??= [];
                failures.Add(failure);
                DiagnosticsLogger.Error("Pipeline",
                    $"Video admission drain before audio flush failed: {failure}");
            }
        }

        // Each attached audio encoder is flushed in slot order; a failing flush is recorded, and
        // the rest continue.
        for (var i = 0; i < _audioEncoders.Length; i++)
        {
            var encoder = _audioEncoders[i];
            if (encoder is null) continue;
            try
            {
                InvokeExternalCallback(encoder.Flush,
                    $"audio encoder[{i}] Flush");
            }
            catch (Exception exception)
            {
                failures ??= [];
                failures.Add(exception);
                DiagnosticsLogger.Error("Pipeline",
                    $"Audio encoder[{i}] terminal flush failed: {exception}");
            }
        }

        try
        {
            // Video is flushed last. A missing video encoder counts as a completed release, so GPU
            // owners are not kept waiting for one.
            var videoEncoder = _videoEncoder;
            if (videoEncoder is not null)
                InvokeExternalCallback(videoEncoder.Flush, "video encoder Flush");
            videoReleaseFailure = null!;
        }
        catch (Exception exception)
        {
            videoReleaseFailure = exception;
            failures ??= [];
            failures.Add(exception);
            DiagnosticsLogger.Error("Pipeline",
                $"Video encoder terminal flush failed: {exception}");
        }

        return failures;
    }

    private static async Task<Exception?> JoinWorkerAsync(
        Task? worker,
        string workerName,
        int diagnosticTimeoutMs,
        CancellationToken pipelineToken)
    {
        // With no worker there is nothing to join.
        if (worker is null) return null;
        var timeoutCts = new CancellationTokenSource();
        try
        {
            // The timeout only logs a warning. The join keeps waiting, because flushing or
            // disposing an encoder while its worker is still running is not allowed.
            if (!ReferenceEquals(
                await Task.WhenAny(worker, Task.Delay(diagnosticTimeoutMs, timeoutCts.Token))
                    .ConfigureAwait(false),
                worker))
            {
                DiagnosticsLogger.Warn("Pipeline",
                    $"{workerName} не остановился за {diagnosticTimeoutMs} мс — ожидаем terminal join " +
                    "(flush/dispose encoder при живом worker'e запрещён: native use-after-free).");
            }
            // Cancelling the delay token ends the pending Task.Delay, so it does not outlive the
            // join.
            timeoutCts.Cancel();
            // Cancellation by this pipeline's own token counts as a normal stop. Cancellation from
            // any other token is returned as a failure, the same as any other exception.
            try { await worker.ConfigureAwait(false); }
            catch (OperationCanceledException exception)
                when (pipelineToken.IsCancellationRequested &&
                      exception.CancellationToken == pipelineToken)
            {
                // Normal pipeline stop only.
            }
            catch (OperationCanceledException exception)
            {
                DiagnosticsLogger.Error("Pipeline",
                    $"{workerName} завершился foreign cancellation: {exception}");
                return exception;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("Pipeline",
                    $"{workerName} завершился исключением: {exception}");
                return exception;
            }
            return null;
        }
        finally
        {
            timeoutCts?.Dispose();
        }
    }

    private void RunWorkerWithTerminalRoute(
        Action worker,
        string workerName,
        CancellationToken pipelineToken)
    {
        try
        {
            // Runs the worker body on the calling thread, so a routed failure is reported before
            // the worker's task faults.
            worker();
        }
        catch (OperationCanceledException exception)
            when (pipelineToken.IsCancellationRequested &&
                  exception.CancellationToken == pipelineToken)
        {
            // The pipeline's own cancellation passes through without being routed.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is routed before it is rethrown, so the owner learns of it before
            // StopAsync joins the worker.
            ReportTerminalWorkerFailure(workerName, exception);
            throw;
        }
    }

    private void ReportTerminalWorkerFailure(
        string workerName, Exception failure)
    {
        // Every failure is logged, but only the first one is sent to the route.
        DiagnosticsLogger.Error("Pipeline",
            $"{workerName} failed terminally before stop: {failure}");
        if (Interlocked.Exchange(ref _terminalFailureReported, 1) != 0) return;
        try
        {
            // A throwing route is logged and swallowed, so the worker's own failure still
            // propagates unchanged.
            _terminalFailureRoute?.Invoke(failure);
        }
        catch (Exception routeFailure)
        {
            DiagnosticsLogger.Error("Pipeline",
                $"{workerName} terminal route threw: {routeFailure}");
        }
    }

    private void InvokeNv12Consumer(
        Action<Nv12FrameMetadata> consumer,
        Nv12FrameMetadata metadata)
    {
        try
        {
            // A throwing consumer is counted as a consume failure and then rethrown to the loop,
            // where it ends the worker.
            consumer(metadata);
        }
        catch
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportConsumeFailed();
            throw;
        }
    }

    private void InvokeRawFrameConsumers(
        Action<byte[], int, int, long> consumers,
        byte[] frame,
        long timestampNs)
    {
        // The width and height passed here are always the configured size, even for buffers filled
        // by a portable channel's raw processing.
        try { consumers(frame, _config.Width, _config.Height, timestampNs); }
        catch { Volatile.Read(ref _runtimeMetrics)?.ReportConsumeFailed(); throw; }
    }

    internal static bool EncodeNv12Readback(
        IVideoEncoder encoder,
        in Nv12ReadbackResult readback)
    {
        // Encoders that take camera timing receive the full metadata; all others receive only the
        // timestamp. The encoder's boolean result is returned, and callers in this class ignore
        // it.
        return encoder switch
        {
            ICameraProgramTimingVideoEncoder cameraTiming =>
                cameraTiming.TryEncodeTimedNv12Frame(
                    readback.Data.Span,
                    readback.Metadata),
            _ => encoder.TryEncodeNv12Frame(
                readback.Data.Span,
                readback.Metadata.TimestampNs)
        };
    }

    private Nv12ReadbackResult ReadBackNv12ForOutput()
    {
        Nv12ReadbackResult readback;
        // A readback that throws is wrapped with no status, and the original exception is kept as
        // the inner exception.
        try { readback = _gpuRenderer!.ReadBackNv12(); }
        catch (Exception exception)
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            throw new OutputFrameDownloadException("self-driven output",
                null, exception);
        }
        // Invalid and DeviceLost results become download failures. Any other status is returned,
        // and the caller encodes only ready results.
        if (readback.Status is Nv12ReadbackStatus.Invalid
            or Nv12ReadbackStatus.DeviceLost)
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            throw new OutputFrameDownloadException("self-driven output",
                readback.Status, null);
        }
        return readback;
    }

    private void DrainNv12ReadbackForOutput()
    {
        // The terminal drain applies only to a GPU renderer feeding an encoder through readback;
        // zero-copy pipelines and pipelines without an encoder return at once.
        if (!_useGpuRenderer || _useZeroCopy ||
            _videoEncoder is null || _gpuRenderer is null) return;
        // Records a failure thrown inside the drain callback, so the catch below can tell it apart
        // from a failure of the drain itself.
        Exception? consumerFailure = null;
        try
        {
            _gpuRenderer.DrainNv12Readback(readback =>
            {
                try
                {
                    if (readback.Status is Nv12ReadbackStatus.Invalid
                        or Nv12ReadbackStatus.DeviceLost)
                    {
                        Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
                        throw new OutputFrameDownloadException(
                            "self-driven output terminal drain", readback.Status, null);
                    }
                    // A terminal drain must deliver ready results, so NotReady here is an error,
                    // not a skipped frame.
                    if (!readback.IsReady)
                    {
                        throw new InvalidOperationException(
                            "Terminal NV12 drain returned a non-terminal NotReady result.");
                    }
                    Volatile.Read(ref _runtimeMetrics)?.ReportLegacyCpuFallbackFrame();
                    EncodeNv12Readback(_videoEncoder, readback);
                }
                catch (Exception exception) { consumerFailure = exception; throw; }
            });
        }
        // Consumer failures are rethrown as-is; only a failure of the drain
        // itself is wrapped.
        catch (Exception exception) when (consumerFailure is null)
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            throw new OutputFrameDownloadException(
                "self-driven output terminal drain", null, exception);
        }
    }

    private bool ReadBackBgraForOutput(Span<byte> destination)
    {
        try { return _gpuRenderer!.ReadBackBgra(destination); }
        catch (Exception exception)
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            throw new OutputFrameDownloadException("self-driven output BGRA",
                null, exception);
        }
    }

    private bool AllVideoSourcesReady()
    {
        // The snapshot is read under its own render-read scope so it cannot
        // race a source exchange.
        using (_scene.BeginRenderRead())
        {
            // Any item whose video FrameVersion is still 0 holds warmup; a scene with no video
            // items is ready at once.
            foreach (var item in _scene.GetSnapshot())
            {
                var video = item.Video;
                if (video is not null && video.FrameVersion == 0)
                    return false;
            }
            return true;
        }
    }

    private void RunCompositorWorker(CancellationToken cancellationToken)
    {
        // The thread id is recorded before any work, so a StopAsync or Dispose called from this
        // thread can detect it; the finally clears it.
        Volatile.Write(ref _compositorOwnerThreadId,
            Environment.CurrentManagedThreadId);
        try
        {
            RunWorkerWithTerminalRoute(
                () => RunCompositorLifetime(cancellationToken),
                nameof(CompositorLoop),
                cancellationToken);
        }
        finally
        {
            Volatile.Write(ref _compositorOwnerThreadId, 0);
        }
    }

    private void RunCompositorLifetime(CancellationToken cancellationToken)
    {
        SkiaGpuCompositor? skiaCompositor = null;
        IProgramFrameGpuInput? programGpuInput = null;
        Exception? failure = null;
        try
        {
            Thread.CurrentThread.Name = $"CallaVia-Output-{_config.Width}x{_config.Height}";
            Thread.CurrentThread.Priority = _config.CompositorThreadPriority;
            cancellationToken.ThrowIfCancellationRequested();

            if (!_useGpuRenderer)
            {
                // The backend factory is asked for the configured size, and a null result is
                // passed through to the compositor.
                var backend = _compositorBackendFactory?.TryCreate(
                    _config.Width, _config.Height);
                // When the encoder exposes a colour plan, the compositor is built with it.
                skiaCompositor = new SkiaGpuCompositor(
                    _scene, _config.Width, _config.Height, backend,
                    _config.SceneSize,
                    (_videoEncoder as IProgramFrameGpuEncoder)?.ColorPlan);
                // Subscribed for the compositor's lifetime; the finally unsubscribes before
                // disposal.
                _scene.ItemRemoved += skiaCompositor.EvictItemCaches;
                if (_programFrameTransform is not null)
                {
                    skiaCompositor.ConfigureProgramFrameTransform(
                        _programFrameTransform,
                        _programFrameConsumer is not null);
                }
                if (_portableOutputScaleFilter is { } outputScaleFilter)
                    skiaCompositor.ConfigureProgramOutputScale(outputScaleFilter);
                // Null when the encoder cannot take GPU frames. An HDR plan has no readback
                // fallback, so that combination throws before readiness is signaled.
                programGpuInput = skiaCompositor.TryCreateProgramGpuInput(
                    _videoEncoder);
                if ((_videoEncoder as IProgramFrameGpuEncoder)?
                    .ColorPlan.IsHdr == true && programGpuInput is null)
                {
                    throw new NotSupportedException(
                        "HDR Program encoding requires the prepared P010 GPU input; SDR readback is not a fallback.");
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Readiness is signaled only after initialization, so Start never publishes running
            // with a half-built compositor.
            _compositorReady!.TrySetResult();

            CompositorLoop(cancellationToken, skiaCompositor, programGpuInput);
        }
        catch (SkiaCompositorInitializationException initialization)
        {
            // The initialization exception carries its own cleanup failure; recording it skips
            // disposal below.
            _compositorCleanupFailure = initialization.CleanupFailure;
            failure = initialization;
        }
        catch (DmaBufGpuCompletionException completion)
        {
            // The GPU may still access these resources; keep them alive
            // instead of disposing them on this unwind.
            _compositorCleanupFailure = completion;
            // The quarantine keeps both objects referenced together with the failure, and the
            // cleanup-failure flag set just above skips their disposal.
            CompositorResourceQuarantine.Retain(new object?[] { skiaCompositor, programGpuInput }, completion);
            failure = completion;
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            // TrySetException does nothing if readiness already succeeded; it matters when
            // initialization failed while Start was still waiting.
            if (failure is not null)
                _compositorReady!.TrySetException(failure);
            if (skiaCompositor is not null)
                _scene.ItemRemoved -= skiaCompositor.EvictItemCaches;
            // Dispose on this creator thread only after the loop can no
            // longer encode or read GPU resources.
            try
            {
                // With a GPU input, the producer is closed and the encoder's release awaited; this
                // blocks until the terminal stop has flushed the video encoder and published the
                // release outcome.
                if (programGpuInput is not null)
                {
                    // Close the producer first, then wait until the encoder
                    // has released the GPU input before disposing it.
                    CloseProgramGpuProducer(failure);
                    WaitForProgramGpuEncoderRelease();
                }
                // Once any cleanup failure is recorded, neither object is disposed; both stay
                // alive rather than being released twice.
                if (_compositorCleanupFailure is null)
                {
                    programGpuInput?.Dispose();
                    skiaCompositor?.Dispose();
                }
            }
            catch (Exception cleanupException)
            {
                _compositorCleanupFailure = cleanupException;
                CompositorResourceQuarantine.Retain(
                    new object?[] { skiaCompositor, programGpuInput }, cleanupException);
                // A cleanup failure that follows the pipeline's own cancellation is reported
                // alone; after a real failure, both are combined.
                Exception publishedFailure =
                    failure is null ||
                    (failure is OperationCanceledException canceled &&
                     cancellationToken.IsCancellationRequested &&
                     canceled.CancellationToken == cancellationToken)
                        ? cleanupException
                        : new AggregateException(
                            "Compositor operation and owner-thread cleanup both failed.",
                            failure, cleanupException);
                failure = publishedFailure;
            }
            // Publishes a cleanup failure to readiness as well, in case nothing was published
            // there before.
            if (failure is not null) _compositorReady!.TrySetException(failure);
        }

        // Rethrown with its original stack, so RunWorkerWithTerminalRoute routes it and the
        // compositor task faults.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// The portable driver's own owner check is consulted first; otherwise the recorded thread id
    /// is compared, and that id is 0 when no owner thread is recorded.
    /// </summary>
    private bool IsCompositorOwnerThread() =>
        (_portableProgramDriver?.IsOwnerThread ?? false) ||
        Volatile.Read(ref _compositorOwnerThreadId) == Environment.CurrentManagedThreadId;

    /// <summary>
    /// Holds a retained render until its deadline and then hands it to the
    /// raw consumer. A refused interval is counted as dropped.
    /// </summary>
    private void ConsumeProgramNv12Frame(
        SkiaGpuCompositor compositor,
        ProgramFrameSpan span)
    {
        // Waits until the span's end: it sleeps while more than 1 ms remains and spins after that.
        // TimeSpan ticks are 100 ns, so remaining / 100 sleeps about the whole remainder;
        // 5,000,000 ns becomes 50,000 ticks, or 5 ms.
        for (long remaining;
             (remaining = span.EndTimestampNs - MonotonicClock.NowNs) > 0;)
        {
            if (remaining > 1_000_000)
                Thread.Sleep(TimeSpan.FromTicks(remaining / 100));
            else
                Thread.SpinWait(10);
        }

        ProgramFrameReservation reservation;
        try
        {
            // The frame size is the transform's output size, or the configured size when there is
            // no transform.
            reservation = _programFrameConsumer!.TryReserveProgramNv12Frame(
                _programFrameTransform?.Width ?? _config.Width,
                _programFrameTransform?.Height ?? _config.Height,
                MonotonicClock.NowNs,
                span);
        }
        catch
        {
            // A reservation that throws counts the whole span as dropped before it is rethrown.
            Volatile.Read(ref _runtimeMetrics)?.ReportConsumeFailed();
            CountDroppedProgramSpan(span);
            throw;
        }
        // A refused reservation counts as a drop of the span's slots and as a sink queue drop, not
        // as a failure.
        if (!reservation.IsValid)
        {
            CountDroppedProgramSpan(span);
            Volatile.Read(ref _runtimeMetrics)?.AddSinkQueueDropped(span.SlotCount);
            return;
        }
        try
        {
            CountProgramConversion();
            Volatile.Read(ref _runtimeMetrics)?.ReportProgramCpuReadback();
            if (!compositor.TryReadProgramNv12(reservation.Destination))
                throw new InvalidOperationException(
                    "The retained raw program frame is unavailable for NV12 readback.");
        }
        catch
        {
            // Any read failure cancels the reservation first, then reports a download failure and
            // counts the span as dropped.
            reservation.Cancel();
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            CountDroppedProgramSpan(span);
            throw;
        }
        bool committed;
        try
        {
            committed = reservation.Commit();
        }
        catch
        {
            Volatile.Read(ref _runtimeMetrics)?.ReportConsumeFailed();
            CountDroppedProgramSpan(span);
            throw;
        }
        // An uncommitted reservation counts its span slots as dropped, just like a refused one.
        if (!committed)
        {
            CountDroppedProgramSpan(span);
            Volatile.Read(ref _runtimeMetrics)?.AddSinkQueueDropped(span.SlotCount);
        }
    }

    private void EncodeCpuProgramFrame(
        SkiaGpuCompositor compositor,
        IProgramFrameNv12Encoder? nv12Encoder,
        IProgramFrameCpuEncoder? bgraEncoder,
        long captureTimestampNs, ProgramFrameSpan span)
    {
        // The NV12 encoder is preferred when present. The BGRA reservation passes a stride of
        // width × 4, for example 7680 bytes at 1920 wide.
        var reservation = nv12Encoder is not null
            ? nv12Encoder.TryReserveProgramNv12Frame(
                _config.Width, _config.Height, captureTimestampNs, span)
            : bgraEncoder!.TryReserveProgramFrame(
                _config.Width, _config.Height, _config.Width * 4, captureTimestampNs, span);
        // A refused reservation is a clean miss: no readback.
        if (!reservation.IsValid) return;

        bool readSucceeded;
        try
        {
            CountProgramConversion();
            Volatile.Read(ref _runtimeMetrics)?.ReportProgramCpuReadback();
            readSucceeded = nv12Encoder is not null
                ? compositor.TryReadProgramNv12(reservation.Destination)
                : compositor.TryReadProgramPixels(reservation.Destination);
            // A failed NV12 read is an error, while a failed BGRA read is a clean miss handled
            // below.
            if (!readSucceeded && nv12Encoder is not null)
                throw new InvalidOperationException(
                    "The GPU program frame is unavailable for NV12 readback.");
        }
        catch
        {
            // Release the reservation before the worker's failure reaches
            // StopAsync (and then Dispose).
            reservation.Cancel();
            throw;
        }
        if (!readSucceeded)
        {
            // A refused BGRA readback releases the reservation and keeps the
            // compositor alive.
            reservation.Cancel();
            Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
            return;
        }

        reservation.Commit();
    }

    /// <summary>
    /// Adds the span's slot count rather than one, because a single delivery covers every lagged
    /// slot of its span.
    /// </summary>
    private void CountDroppedProgramSpan(ProgramFrameSpan span) =>
        MetricsExporter.DroppedFrames = Interlocked.Add(ref _droppedFrameCount, span.SlotCount);

    /// <summary>
    /// Self-driven compositor loop: renders each tick, feeds the attached
    /// outputs and paces itself to a fixed-rate schedule.
    /// </summary>
    private void CompositorLoop(CancellationToken ct,
        SkiaGpuCompositor? skiaCompositor,
        IProgramFrameGpuInput? programGpuInput)
    {
        // The loop blocks until Start publishes running, so no frame is produced while activation
        // can still fail.
        WaitForMediaAdmission(ct);
        // A full-size BGRA buffer is allocated only when neither a GPU input nor a raw consumer is
        // attached; 1920 × 1080 × 4 is 8,294,400 bytes. Otherwise it starts empty and grows later
        // only if raw observers appear.
        byte[] rawBgraBuffer = programGpuInput is null && _programFrameConsumer is null
            ? new byte[checked(_config.Width * _config.Height * 4)]
            : [];

        // Safety-capped warmup: ~0.5 s worth of ticks, at least 30.
        int warmupCap = Math.Max(30,
            (int)Math.Ceiling(_config.Fps * 0.5));

        // The cap above is 30 ticks at 24 fps (12 raised to the minimum) and at 60 fps, and 60
        // ticks at 120 fps; warmupTicks counts the ticks spent waiting.
        int warmupTicks = 0;
        bool sourcesReady = false;
        // One base timestamp anchors both the scheduler's slot grid and every program span built
        // below.
        var baseTimestampNs = MonotonicClock.NowNs;
        long programFrameIndex = 0;
        ProgramFrameSpan? programSpan = null;
        var scheduler = new FixedRateFrameScheduler(
            _config.Fps, baseTimestampNs, 1_000_000_000L);
        var cpuEncoder = _videoEncoder as IProgramFrameCpuEncoder;
        // The NV12 encoder is used only when the compositor can read NV12 back; otherwise the
        // encoder is reached through the BGRA interface.
        var nv12Encoder = skiaCompositor?.SupportsNv12Readback == true
            ? _videoEncoder as IProgramFrameNv12Encoder
            : null;
        // Any program-capable encoder or a raw consumer puts the Skia path on the retained-frame
        // program route instead of the direct encode branch.
        var codecProgramFastPath = programGpuInput is not null ||
            cpuEncoder is not null || nv12Encoder is not null;
        var programConsumerFastPath = _programFrameConsumer is not null;
        var programFastPath = codecProgramFastPath || programConsumerFastPath;
        if (programConsumerFastPath)
        {
            DiagnosticsLogger.Log("Pipeline",
                skiaCompositor?.SupportsNv12Readback == true
                    ? "Raw program transport: GPU conversion -> packed BT.709 limited NV12 readback -> caller-owned consumer"
                    : "Raw program transport: raster SkSL conversion -> packed BT.709 limited NV12 -> caller-owned consumer");
        }
        if (skiaCompositor is not null && codecProgramFastPath)
        {
            DiagnosticsLogger.Log("Pipeline", programGpuInput is not null
                ? "Portable program transport: GPU conversion -> encoder-owned NV12 surfaces (no CPU readback/upload)"
                : nv12Encoder is not null
                    ? "Portable program transport: GPU conversion -> packed BT.709 limited NV12 readback"
                    : "Portable program transport: retained BGRA readback");
        }
        // Each tick builds the animation context, renders, feeds the outputs, then waits for the
        // next fixed-rate slot; the tick ends at cancellation or when _running turns false.
        while (!ct.IsCancellationRequested && _running)
        {
            // Only the GPU renderer path holds a scene render read across the whole tick.
            using var sceneRead = _useGpuRenderer ? _scene.BeginRenderRead() : default;
            var tickStartTimestampNs = MonotonicClock.NowNs;
            var compositeTimestampNs = MonotonicClock.NowNs;
            // The first call also applies the one-shot playback source, so the first frame renders
            // with the adopted playback state.
            var frameContext = BuildFrameContext();
            if (_gpuRenderer is not null)
                _gpuRenderer.SetAnimationContext(frameContext);
            else
                skiaCompositor?.SetAnimationContext(frameContext);

            var warmup = false;
            // Warmup ends when every video source has a frame or the cap is reached, and it never
            // resumes once it has ended.
            if (!sourcesReady)
            {
                if (AllVideoSourcesReady() || warmupTicks >= warmupCap)
                {
                    sourcesReady = true;
                    DiagnosticsLogger.Log("Pipeline",
                        $"Warmup complete after {warmupTicks} ticks " +
                        $"(reason: {(warmupTicks >= warmupCap ? "safety cap" : "all sources ready")})");
                }
                else
                {
                    // Not ready yet: keep composing, but produce no
                    // downstream work so no black frames reach the outputs.
                    warmup = true;
                    warmupTicks++;
                }
            }
            // Warmup ticks are rendered but are not reported as render attempts.
            if (!warmup) Volatile.Read(ref _runtimeMetrics)?.ReportRenderAttempted();

            if (_useGpuRenderer && _gpuRenderer is not null)
            {
                using var frameScope = SceneFrameCycleScope.Begin(
                    _gpuRenderer);
                _gpuRenderer.RenderFrame();
                _gpuRenderer.PresentProjections();
                // The second request argument is true only outside warmup, without zero-copy and
                // with an encoder, matching the branch below that reads the NV12 result back for
                // that encoder.
                var conversion = _gpuRenderer.ConvertToNv12(new Nv12FrameRequest(
                    compositeTimestampNs,
                    !warmup && !_useZeroCopy && _videoEncoder is not null,
                    true,
                    0,
                    _dropPolicy != DropPolicy.Off,
                    null,
                    false,
                    default));
                // Zero-copy takes precedence over encoder readback; both still require a ready
                // conversion outside warmup.
                if (!warmup && conversion.IsReady && _useZeroCopy && _zeroCopyCallback is not null)
                    InvokeNv12Consumer(_zeroCopyCallback, conversion.Metadata);
                else if (!warmup && conversion.IsReady && _videoEncoder is not null)
                {
                    var result = ReadBackNv12ForOutput();
                    if (result.IsReady)
                    {
                        Volatile.Read(ref _runtimeMetrics)?.ReportLegacyCpuFallbackFrame();
                        EncodeNv12Readback(_videoEncoder, result);
                    }
                }
                if (!warmup && conversion.IsReady && _gpuVCamCallback is not null)
                    InvokeNv12Consumer(_gpuVCamCallback, conversion.Metadata);

                // The event is copied once, so subscribers changing mid-tick cannot split this
                // frame's delivery.
                var rawFrameReady = RawFrameReady;
                if (!warmup && rawFrameReady is not null &&
                    ReadBackBgraForOutput(rawBgraBuffer))
                {
                    Volatile.Read(ref _runtimeMetrics)?.ReportRawObserverReadback();
                    InvokeRawFrameConsumers(rawFrameReady, rawBgraBuffer, compositeTimestampNs);
                }
                else if (!warmup && rawFrameReady is not null)
                {
                    // A refused BGRA readback counts as a download failure, and observers get
                    // nothing this tick.
                    Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
                }
                // EndFrame runs on every tick, warmup included, so the frame scope is always
                // closed.
                _gpuRenderer.EndFrame();
            }
            else if (skiaCompositor is not null)
            {
                skiaCompositor.CompositeFrame();
                // The timestamp is taken after composition, so it reflects when the frame was
                // ready rather than when the tick began.
                compositeTimestampNs = MonotonicClock.NowNs;
                var zeroCopyPacketRead = false;
                if (!warmup && programFastPath)
                {
                    // Program paths run one tick behind: the frame retained on the previous tick
                    // is delivered here with the span computed at the end of that tick, and this
                    // tick's composite is then retained. The first tick has no span and delivers
                    // nothing.
                    if (programSpan is { } span)
                    {
                        if (skiaCompositor.HasRetainedProgramFrame)
                        {
                            if (programConsumerFastPath)
                            {
                                ConsumeProgramNv12Frame(skiaCompositor, span);
                            }
                            else if (programGpuInput is not null)
                            {
                                if (skiaCompositor.TryEncodeProgramGpuFrame(
                                    programGpuInput, compositeTimestampNs, span))
                                    Volatile.Read(ref _runtimeMetrics)?.ReportProgramGpuFrame();
                            }
                            else EncodeCpuProgramFrame(
                                skiaCompositor, nv12Encoder,
                                cpuEncoder,
                                compositeTimestampNs, span);
                        }
                    }
                    // Retains with the newest live transform, so an edit takes effect at this
                    // frame boundary.
                    skiaCompositor.RetainProgramFrame(
                        Volatile.Read(ref _latestProgramFrameTransform));
                }
                else if (!warmup && _videoEncoder is not null)
                {
                    // A GPU-capable encoder takes the texture directly. Otherwise the pixels are
                    // read into the BGRA buffer, and a failed read is counted. Warmup ticks and
                    // ticks with no output discard any retained program frame.
                    if (_videoEncoder.SupportsGpuInput &&
                        skiaCompositor.TryGetGpuTexture(out var gpuTexture))
                    {
                        _videoEncoder.EncodeGpuFrame(
                            gpuTexture, compositeTimestampNs);
                    }
                    else if (skiaCompositor.TryReadPixels(rawBgraBuffer))
                    {
                        // Marks that rawBgraBuffer now holds this tick's pixels, so raw observers
                        // reuse them without a second read.
                        zeroCopyPacketRead = true;
                        Volatile.Read(ref _runtimeMetrics)?.ReportLegacyCpuFallbackFrame();
                        _videoEncoder.EncodeCpuFrame(rawBgraBuffer,
                            _config.Width, _config.Height,
                            _config.Width * 4, compositeTimestampNs);
                    }
                    else
                    {
                        Volatile.Read(ref _runtimeMetrics)?.ReportDownloadFailed();
                    }
                }
                else skiaCompositor.DiscardRetainedProgramFrame();

                // Raw observers need a full BGRA buffer even when the program
                // path allocated none; pixels already read for the encoder are
                // reused.
                var rawObservers = RawFrameReady;
                // The buffer grows to full size on the first tick that has observers, and is
                // reused after that.
                if (rawObservers is not null && rawBgraBuffer.Length < checked(
                        _config.Width * _config.Height * 4))
                    rawBgraBuffer = new byte[checked(_config.Width * _config.Height * 4)];

                if (!warmup && rawObservers is not null)
                {
                    // Reuses pixels the encoder branch already read; otherwise one readback is
                    // made for the observers.
                    var pixelsAvailable = zeroCopyPacketRead;
                    if (!pixelsAvailable &&
                        skiaCompositor.TryReadPixels(rawBgraBuffer))
                    {
                        pixelsAvailable = true;
                        Volatile.Read(ref _runtimeMetrics)?.ReportRawObserverReadback();
                    }
                    if (pixelsAvailable)
                        InvokeRawFrameConsumers(rawObservers, rawBgraBuffer, compositeTimestampNs);
                }
            }

            // The counter advances on every tick, warmup ticks and ticks without output included.
            MetricsExporter.TotalVideoFrames = Interlocked.Increment(ref _videoFrameCount);
            var completeTimestampNs = MonotonicClock.NowNs;
            var pacing = scheduler.CompleteFrame(completeTimestampNs);
            _outputClock.AdvanceFrames(pacing.FrameCount);
            programSpan = new ProgramFrameSpan(
                baseTimestampNs, _config.Fps, 1, programFrameIndex, pacing.FrameCount);
            // The next span starts where this one ended: index 10 with FrameCount 3 gives a next
            // index of 13. The checked add throws on overflow instead of wrapping.
            programFrameIndex = checked(programFrameIndex + pacing.FrameCount);
            // Tick duration in milliseconds from tick start to completion; 4,200,000 ns reports
            // 4.2.
            MetricsExporter.LastCompositeMs = (completeTimestampNs - tickStartTimestampNs) / 1_000_000.0;
            if (pacing.LaggedFrameCount > 0)
            {
                Interlocked.Add(ref _laggedFrameCount, pacing.LaggedFrameCount);
                MetricsExporter.LaggedFrames =
                    Interlocked.Read(ref _laggedFrameCount);
                Volatile.Read(ref _runtimeMetrics)?.AddRenderLagged(pacing.LaggedFrameCount);
            }

            var waitNs = pacing.NextFrameTimestamp - MonotonicClock.NowNs;
            if (waitNs > 0)
            {
                // Sleeps only when more than 2 ms remain, and wakes 1 ms early to spin the rest:
                // with 5,000,000 ns left it sleeps 40,000 ticks (4 ms) and then spins the final 1
                // ms.
                if (waitNs > 2_000_000) 
                    Thread.Sleep(TimeSpan.FromTicks((waitNs - 1_000_000) / 100));
                while (!ct.IsCancellationRequested &&
                    MonotonicClock.NowNs < pacing.NextFrameTimestamp)
                    Thread.SpinWait(10);
            }
            else if (pacing.LaggedFrameCount > 0 &&
                (_dropPolicy != DropPolicy.Off && !programFastPath))
            {
                // Program fast paths count their drops per span instead.
                var dropped = Interlocked.Add(ref _droppedFrameCount, pacing.LaggedFrameCount);
                // Under OnOverload, the first drop and every cumulative multiple of 30 are logged,
                // such as counts 1, 30 and 60; a lag that adds several drops at once can skip a
                // multiple.
                MetricsExporter.DroppedFrames = dropped;
                if (_dropPolicy == DropPolicy.OnOverload &&
                    (dropped == 1 || dropped % 30 == 0))
                    DiagnosticsLogger.Warn("Pipeline",
                        $"Frame dropped #{dropped} (lagged slots={pacing.LaggedFrameCount})");
            }
        }
        // After the loop, the raw consumer still receives the last retained frame for the final
        // span, so the closing interval is delivered; encoder program paths get no such final
        // delivery here.
        if (_programFrameConsumer is not null && programSpan is { } finalSpan &&
            skiaCompositor?.HasRetainedProgramFrame == true)
        {
            ConsumeProgramNv12Frame(skiaCompositor, finalSpan);
        }
        // Drains the renderer's outstanding NV12 readbacks into the encoder before the worker ends
        // and the stop flushes the encoder.
        DrainNv12ReadbackForOutput();
    }
    
    private void AudioMixLoop(CancellationToken ct)
    {
        Thread.CurrentThread.Name = $"CallaVia-Audio-{_config.Width}x{_config.Height}";
        WaitForMediaAdmission(ct);
        var clock = new StopwatchAudioMixDeadlineClock();
        var startTimestampNs = MonotonicClock.NowNs;
        var intervals = 0L;
        // Per-channel samples per interval: a SamplesPerFrame of 960 with 2 channels gives 480.
        var samplesPerInterval = _audioMixer.SamplesPerFrame /
            _audioMixer.Channels;
        var scheduling = AudioThreadScheduling.EnterProAudio(
            "output pipeline audio mix");
        _audioTickProgress.MarkRunning();
        try
        {
            while (!ct.IsCancellationRequested && _running)
            {
                var tickSequence = _audioTickProgress.BeginTick();
                // The lease keeps a source exchange from draining past this
                // tick's scene read.
                var generation = Volatile.Read(ref _audioMixEpoch);
                // When the lease refuses, this interval mixes nothing, but the tick still
                // completes, so a waiting drain keeps making progress.
                var acquired = generation.TryAcquire();
                long mixTimestampNs = 0;
                var hasAudio = false;
                if (acquired)
                {
                    try
                    {
                        // Each tick's timestamp is derived from the start time and the interval
                        // count, not from the clock, so audio timestamps stay on a fixed grid.
                        var tickTimestampNs = AudioMixDeadlinePolicy
                            .GetTickTimestampNs(
                                startTimestampNs,
                                intervals,
                                _audioMixer.SampleRate,
                                samplesPerInterval);
                        mixTimestampNs = _audioMixer.MixAllTracks(
                            tickTimestampNs);
                        hasAudio = _audioMixer.LastMixHasOutput;
                    }
                    finally { generation.Release(); }
                }
                // Completed outside the lease and before encoding, so a drain waits for the scene
                // read but not for the encoders.
                _audioTickProgress.CompleteTick(tickSequence);

                if (acquired && hasAudio)
                {
                    var hasClients = false;
                    if (_useCanonicalProgramAudio)
                    {
                        var encoder = _audioEncoders[0]
                            ?? throw new InvalidOperationException(
                                "Canonical program-audio mode has no encoder.");
                        var fullMix = _audioMixer.GetProgramBuffer();
                        if (!fullMix.IsEmpty)
                        {
                            encoder.EncodeFrame(fullMix, mixTimestampNs);
                            hasClients = true;
                        }
                    }
                    else
                    {
                        // The mixer's track count bounds the loop. Only a track with both an
                        // encoder and a non-empty buffer counts as a client.
                        for (var i = 0; i < _audioMixer.TrackCount; i++)
                        {
                            var encoder = _audioEncoders[i];
                            if (encoder is null) continue;
                            var trackMix = _audioMixer.GetTrackBuffer(i);
                            if (!trackMix.IsEmpty)
                            {
                                encoder.EncodeFrame(trackMix, mixTimestampNs);
                                hasClients = true;
                            }
                        }
                    }

                    var monitorMix = _audioMixer.LastMonitorFrame;
                    if (!monitorMix.IsEmpty)
                        _monitoringDevice?.WriteSamples(monitorMix);

                    if (hasClients)
                        MarkEncodedAudioFrame();
                }

                // The interval count advances even when nothing was mixed, so deadlines stay on
                // the grid anchored at the loop's start.
                intervals++;
                AudioMixDeadlinePolicy.WaitUntilNextDeadline(
                    clock, intervals, _audioMixer.SampleRate,
                    samplesPerInterval, ct);
            }
        }
        finally
        {
            _audioTickProgress.MarkStopped();
            AudioThreadScheduling.Exit(
                scheduling, "output pipeline audio mix");
        }
    }
    public long VideoFrameCount => Interlocked.Read(ref _videoFrameCount);
    public long AudioFrameCount => Interlocked.Read(ref _audioFrameCount);
    public long DroppedFrameCount => Interlocked.Read(ref _droppedFrameCount);
    public long LaggedFrameCount => Interlocked.Read(ref _laggedFrameCount);
    public bool IsRunning => _publishedRunning;

    public void Dispose()
    {
        Volatile.Read(ref _disposeEnteredHandler)?.Invoke();
        TaskCompletionSource? ownerCompletion = null;
        object? ownerToken = null;
        var deferDuringOwnLifecycleOperation = false;
        Task ownerTask;
        using (_disposeLock.EnterScope())
        {
            // The first caller owns the dispose and gets a fresh token that identifies its logical
            // flow.
            if (_disposeCompletion is null)
            {
                ownerCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeCompletion = ownerCompletion;
                ownerToken = new object();
                _disposeOwnerToken = ownerToken;

                // A callback running inside this pipeline's own Start/Stop
                // or compositor thread must not dispose the pipeline inline;
                // the dispose is deferred until that operation finishes.
                if (IsLogicalStartOwner() || IsLogicalStopOwner() || IsCompositorOwnerThread())
                {
                    // When called from this pipeline's own start, stop or compositor thread, the
                    // dispose is recorded as deferred, and the start or the terminal stop
                    // completes it later.
                    _deferredDisposeCompletion = ownerCompletion;
                    _deferredDisposeOwnerToken = ownerToken;
                    deferDuringOwnLifecycleOperation = true;
                }
            }
            else
            {
                // A nested Dispose from inside the running dispose returns at once instead of
                // waiting on its own completion.
                if (!_disposeCompletion.Task.IsCompleted && IsLogicalDisposeOwner(_disposeOwnerToken))
                    return;
                // A later caller inside a lifecycle operation also defers while a dispose is
                // pending, instead of blocking on a dispose that needs its operation to finish.
                if (!_disposeCompletion.Task.IsCompleted &&
                    (IsCompositorOwnerThread() ||
                     (_deferredDisposeCompletion is not null &&
                      (IsLogicalStartOwner() || IsLogicalStopOwner()))))
                    deferDuringOwnLifecycleOperation = true;
            }
            ownerTask = _disposeCompletion.Task;
        }

        if (deferDuringOwnLifecycleOperation)
        {
            // Deferring starts or joins the terminal stop, whose completion runs the deferred
            // dispose; this call returns without waiting.
            RequestDeferredLifecycleStop();
            return;
        }

        if (ownerCompletion is null)
        {
            // Later callers wait for the owner and then rethrow the stored dispose failure.
            ownerTask.GetAwaiter().GetResult();
            RethrowDisposeFailureIfAny();
            return;
        }

        CompleteOwnedDispose(ownerCompletion, ownerToken, stopAlreadyJoined: false);
    }

    private bool IsLogicalStartOwner()
    {
        // Walks the chain of the current flow. Only active scopes of this pipeline count, so
        // another pipeline's start on the same flow does not.
        for (var scope = s_startOwnerScope.Value; scope is not null; scope = scope.Parent)
        {
            if (scope.IsActive && ReferenceEquals(scope.Owner, this)) return true;
        }
        return false;
    }

    private bool IsLogicalStopOwner()
    {
        for (var scope = s_stopOwnerScope.Value; scope is not null; scope = scope.Parent)
        {
            if (scope.IsActive && ReferenceEquals(scope.Owner, this)) return true;
        }
        return false;
    }

    private void CompleteDeferredDisposeIfRequested(bool stopAlreadyJoined = false)
    {
        TaskCompletionSource? ownerCompletion;
        object? ownerToken;
        using (_disposeLock.EnterScope())
        {
            // The deferred request is taken and cleared under the lock, so only one of Start and
            // the stop completes it.
            ownerCompletion = _deferredDisposeCompletion;
            ownerToken = _deferredDisposeOwnerToken;
            _deferredDisposeCompletion = null;
            _deferredDisposeOwnerToken = null;
        }
        if (ownerCompletion is not null)
            CompleteOwnedDispose(ownerCompletion, ownerToken, stopAlreadyJoined);
    }

    private void CompleteOwnedDispose(
        TaskCompletionSource ownerCompletion,
        object? ownerToken,
        bool stopAlreadyJoined)
    {
        var previousScope = s_disposeOwnerScope.Value;
        var currentScope = new DisposeOwnerScope(ownerToken!, previousScope);
        s_disposeOwnerScope.Value = currentScope;
        ExceptionDispatchInfo? terminalFailure = null;
        try
        {
            DisposeCore(stopAlreadyJoined);
        }
        catch (Exception exception)
        {
            terminalFailure = ExceptionDispatchInfo.Capture(exception);
            throw;
        }
        finally
        {
            using (_disposeLock.EnterScope())
            {
                // The failure is stored before completion, so waiting callers see it. The
                // completion itself always succeeds, and waiters rethrow from the stored failure.
                _disposeFailure = terminalFailure;
                _disposeOwnerToken = null;
            }
            currentScope.Deactivate();
            s_disposeOwnerScope.Value = previousScope;
            ownerCompletion.TrySetResult();
        }
    }

    private static bool IsLogicalDisposeOwner(object? ownerToken)
    {
        if (ownerToken is null) return false;
        for (var scope = s_disposeOwnerScope.Value; scope is not null; scope = scope.Parent)
        {
            if (scope.IsActive && ReferenceEquals(scope.OwnerToken, ownerToken)) return true;
        }
        return false;
    }

    private void RethrowDisposeFailureIfAny()
    {
        ExceptionDispatchInfo? failure;
        using (_disposeLock.EnterScope())
            failure = _disposeFailure;
        failure?.Throw();
    }

    private void DisposeCore(bool stopAlreadyJoined)
    {
        List<Exception>? failures = null;

        // The workers still own their encoders and devices until the terminal
        // stop has completed, so wait for it before disposing anything.
        try
        {
            // Requests or joins the terminal stop unless the caller has already joined it;
            // encoders and devices stay in worker use until the stop finishes.
            if (!stopAlreadyJoined)
                WaitForTerminalStopBeforeDispose(StopAsync(), ref failures);
        }
        catch (ThreadInterruptedException exception)
        {
            (failures ??= []).Add(exception);
            // An interrupt that ends the wait is kept as a disposal failure, and disposal
            // continues.
            DiagnosticsLogger.Error("Pipeline",
                $"Terminal stop wait interrupted during dispose: {exception}");
        }
        catch (Exception exception)
        {
            // Other stop failures belong to the stop task; here they are only logged and do not
            // fail the dispose.
            DiagnosticsLogger.Error("Pipeline",
                $"Stop during dispose failed: {exception}");
        }

        try
        {
            _cts?.Cancel();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
            DiagnosticsLogger.Error("Pipeline",
                $"Cancellation source cancel failed during dispose: {exception}");
        }
        // Close the audio source generation; the audio worker has already
        // stopped, so this does not wait behind a running tick.
        CloseAudioMixEpoch();
        // Disposed only after CloseAudioMixEpoch has waited for every lease reader.
        DisposeOwnedResourceBestEffort(_cts, "cancellation source", ref failures);
        DisposeOwnedResourceBestEffort(_mediaAdmissionGate, "media admission gate", ref failures);
        _mediaAdmissionGate = null;

        if (_compositorCleanupFailure is not null)
            (failures ??= []).Add(_compositorCleanupFailure);
        // Each owned resource is disposed even if an earlier one failed, and every failure is
        // collected for the single report below.
        DisposeOwnedResourceBestEffort(_audioMixer, "audio mixer", ref failures);
        DisposeOwnedResourceBestEffort(_videoEncoder, "video encoder", ref failures);
        for (var i = 0; i < _audioEncoders.Length; i++)
        {
            DisposeOwnedResourceBestEffort(_audioEncoders[i],
                $"audio encoder[{i}]", ref failures);
        }
        DisposeOwnedResourceBestEffort(_monitoringDevice,
            "monitoring device", ref failures);
        DisposeOwnedResourceBestEffort(_timerQuantumScope,
            "timer quantum scope", ref failures);
        _timerQuantumScope = null;

        // No failures means a normal return; one failure is rethrown as it is, and several are
        // wrapped together.
        var terminalFailure = failures switch
        {
            null => null,
            { Count: 1 } => failures[0],
            _ => new AggregateException(
                "Output pipeline terminal disposal phases failed.",
                failures),
        };
        if (terminalFailure is not null)
            ExceptionDispatchInfo.Capture(terminalFailure).Throw();
    }

    /// <summary>
    /// Waits for the terminal stop to complete before disposal continues. An
    /// interrupt while the stop is still running is recorded as a disposal
    /// failure and the wait continues.
    /// </summary>
    private static void WaitForTerminalStopBeforeDispose(
        Task stop,
        ref List<Exception>? disposeFailures)
    {
        // Loops until the stop has actually finished. An interrupt that arrives after completion
        // escapes to DisposeCore, which records it.
        while (true)
        {
            try
            {
                stop.GetAwaiter().GetResult();
                break;
            }
            catch (ThreadInterruptedException exception)
                when (!stop.IsCompleted)
            {
                // Returning before the stop has finished would let the caller
                // continue while the workers still use the encoders.
                (disposeFailures ??= []).Add(exception);
                continue;
            }
        }
    }

    private void CloseAudioMixEpoch()
    {
        OutputSinkLease<object> generation;
        using (_audioMixEpochLock.EnterScope())
        {
            // Closing the epoch and stopping the lease happen in one lock section, so a concurrent
            // drain cannot install a new lease afterwards.
            generation = _audioMixEpoch;
            _audioMixEpochClosed = true;
            generation.StopAccepting();
        }
        // Waits without a timeout for readers still holding the lease; DisposeCore calls this only
        // after the audio worker has been joined.
        generation.WaitForDrain(Timeout.InfiniteTimeSpan);
    }

    private void RequestDeferredLifecycleStop()
    {
        _ = StopAsync();
    }

    private Task GetExternalStartCallbackCompletion()
    {
        // Without a start owner that reached its external phase, there is nothing to wait for.
        using (_stopLock.EnterScope())
            return _externalStartCompletion?.Task ?? Task.CompletedTask;
    }

    private Exception? StopMonitoringBestEffort()
    {
        // Returns early unless a monitoring start was attempted; the exchange also keeps a second
        // call from stopping the device again.
        if (Interlocked.Exchange(ref _monitoringActivationAttempted, 0) == 0)
            return null;
        var monitoring = _monitoringDevice;
        if (monitoring is null) return null;
        try
        {
            InvokeExternalCallback(monitoring.Stop, "audio monitoring Stop");
            return null;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("Pipeline",
                $"Audio monitoring terminal Stop failed: {exception}");
            return exception;
        }
    }

    private static void InvokeExternalCallback(Action callback, string owner)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // External callbacks may create native threads; they must not capture
        // this lifecycle's execution context.
        if (ExecutionContext.IsFlowSuppressed())
        {
            // When flow is already suppressed the callback runs directly, because SuppressFlow
            // throws if it is called while flow is suppressed.
            callback();
            return;
        }

        // Flow is restored in the finally even if the callback throws, so the caller's context is
        // unaffected.
        var flow = ExecutionContext.SuppressFlow();
        try { callback(); }
        finally { flow.Undo(); }
    }

    private static void DisposeOwnedResourceBestEffort(
        IDisposable? resource,
        string owner,
        ref List<Exception>? failures)
    {
        // A missing resource is skipped without being recorded.
        if (resource is null) return;
        try
        {
            // Native disposal may spawn or join threads; give them no managed
            // execution context to retain.
            if (ExecutionContext.IsFlowSuppressed())
            {
                resource.Dispose();
            }
            else
            {
                var flow = ExecutionContext.SuppressFlow();
                try { resource.Dispose(); }
                finally { flow.Undo(); }
            }
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
            DiagnosticsLogger.Error("Pipeline",
                $"{owner} dispose failed: {exception}");
        }
    }

    internal void ConfigurePortableOutputScale(OutputScaleFilter scaleFilter)
    {
        // Enum.IsDefined rejects integer values cast to the enum that name no member.
        if (!Enum.IsDefined(scaleFilter))
            throw new ArgumentOutOfRangeException(
                nameof(scaleFilter), scaleFilter, "Unknown output scale filter.");
        ConfigureBeforeStart("Portable output scaling", () =>
        {
            ValidatePortableOutputScaleConfiguration();
            _portableOutputScaleFilter = scaleFilter;
        });
    }

    private void ValidatePortableOutputScaleConfiguration()
    {
        if (_useGpuRenderer || _videoDriverDriven || _useZeroCopy ||
            _gpuVCamCallback is not null || _programFrameConsumer is not null ||
            _programFrameTransform is not null)
        {
            throw new InvalidOperationException(
                "Portable output scaling requires a Skia encoder pipeline without crop processing or an external video driver.");
        }
    }

    private void EnsureNoPortableOutputScale(string capability)
    {
        if (_portableOutputScaleFilter is not null)
        {
            throw new InvalidOperationException(
                capability + " cannot be combined with portable output scaling.");
        }
    }

    /// <summary>True when this pipeline's compositor is driven by a
    /// portable Program driver.</summary>
    internal bool IsPortableProgramDriven => _portableProgramDriver is not null;

    /// <summary>Number of portable program-channel CPU conversions that
    /// actually ran on this pipeline's compositor.</summary>
    internal long ProgramConversionCount => Interlocked.Read(ref _programConversionCount);

    /// <summary>Shared-conversion deliveries folded onto another member's
    /// frame.</summary>
    internal long ProgramSharedConversionCount => Interlocked.Read(ref _programSharedConversionCount);

    private void CountProgramConversion() =>
        Interlocked.Increment(ref _programConversionCount);

    /// <summary>
    /// Attach a portable Program driver before start. The driver owns the
    /// compositor and the animation clock.
    /// </summary>
    internal void AttachPortableProgramDriver(PortableProgramDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ConfigureBeforeStart("Portable Program driver", () =>
        {
            // A driver can be attached only to a Skia pipeline with no other video driver and no
            // earlier portable driver; PrepareStartCore checks this again at start.
            if (_useGpuRenderer || _videoDriverDriven || _useZeroCopy ||
                _gpuVCamCallback is not null || _portableProgramDriver is not null)
            {
                throw new InvalidOperationException(
                    "A portable Program driver requires an unattached Skia pipeline.");
            }
            driver.ValidateConfiguration(_scene, _config);
            _portableProgramDriver = driver;
            // Adopt the driver's clock so this pipeline does not reset it.
            _outputClock = driver.AnimationClock;
        });
    }

    /// <summary>
    /// Requests the portable video to stop at the given cutoff and waits for
    /// video production to end.
    /// </summary>
    internal Task StopPortableVideoAsync(long cutoffTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cutoffTimestampNs);
        var registration = _portableProgramRegistration;
        // Without a registration there is no portable video to stop, so the returned task is
        // already complete.
        if (registration is null)
            return Task.CompletedTask;
        registration.StopAt(cutoffTimestampNs);
        return WaitForVideoProductionAsync(registration.Completion);
    }

    /// <summary>Records the portable driver's owner thread.</summary>
    internal void SetPortableOwnerThread(int threadId) =>
        Volatile.Write(ref _compositorOwnerThreadId, threadId);

    internal void SetPortableCleanupFailure(Exception failure)
    {
        // Only the first cleanup failure is kept, so DisposeCore reports the earliest one.
        _compositorCleanupFailure ??= failure;
    }

    internal void ReportPortableFailure(Exception failure)
    {
        ReportTerminalWorkerFailure(
            nameof(PortableProgramDriver), failure);
    }

    private async Task WaitForVideoProductionAsync(Task? terminal)
    {
        if (terminal is null) return;
        // Video production ends either when the worker finishes or when the
        // Program GPU producer has been closed.
        var completion = await Task.WhenAny(terminal, _programGpuProducerStopped.Task)
            .ConfigureAwait(false);
        // Awaiting the winner propagates its failure; the producer-stopped task only ever
        // completes with a result.
        await completion.ConfigureAwait(false);
    }

    /// <summary>Marks the Program GPU producer closed; a failure also fails
    /// compositor readiness and requests a stop.</summary>
    internal void CloseProgramGpuProducer(Exception? failure)
    {
        if (failure is not null)
            _compositorReady!.TrySetException(failure);
        _programGpuProducerStopped.TrySetResult();
        // A failure also starts a stop, which runs on the thread pool because the producer closes
        // on the owner thread.
        if (failure is not null)
            RequestStopFromProgramOwner();
    }

    /// <summary>True once the encoder has acknowledged releasing the Program
    /// GPU input.</summary>
    internal bool ProgramGpuEncoderReleaseCompleted =>
        _programGpuEncoderReleased.Task.IsCompleted;

    internal void WaitForProgramGpuEncoderRelease()
    {
        // Blocks until the terminal stop publishes its release outcome. A non-null result is a
        // flush failure, and the thrown cleanup exception tells owners to keep their GPU
        // resources.
        var failure = _programGpuEncoderReleased.Task.GetAwaiter().GetResult();
        if (failure is not null)
        {
            throw new CompositorRenderCleanupException(new InvalidOperationException(
                "Program GPU owners must be retained because encoder release was not acknowledged.",
                failure));
        }
    }

    /// <summary>Requests a stop from the Program owner on the thread pool so
    /// the compositor owner never joins itself.</summary>
    internal void RequestStopFromProgramOwner()
    {
        // Only the first request schedules a stop; later requests return at once.
        if (Interlocked.Exchange(ref _programOwnerStopRequested, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try { await StopAsync().ConfigureAwait(false); }
            catch (Exception exception) { ReportPortableFailure(exception); }
        });
    }

    internal sealed record ProgramSourceGeometry(int Width, int Height);

    /// <summary>
    /// One portable output member's delivery state: converts the driver's
    /// composed Program image for this pipeline's sink and counts refused
    /// frames as dropped.
    ///
    /// Thread: every method runs on the compositor owner thread.
    /// </summary>
    internal sealed class PortableProgramChannel : IDisposable
    {
        private readonly OutputPipeline _pipeline;
        /// <summary>
        /// Separate samplers map spans for encoded delivery and for raw observers, so the two
        /// outputs are paced independently.
        /// </summary>
        private readonly OutputFrameSampler _sampler;
        private readonly OutputFrameSampler _rawSampler;
        private readonly int _width;
        private readonly int _height;
        private SkiaGpuCompositor? _compositor;
        private SkiaProgramFrameChannel? _processing;
        private byte[] _legacyPixels = [];
        private byte[] _rawPixels = [];
        private SkiaProgramFrameChannel? _rawProcessing;
        private IProgramFrameGpuInput? _nativeInput;
        private IProgramFrameNv12Encoder? _nv12Encoder;
        private IProgramFrameCpuEncoder? _cpuEncoder;
        private DeliveryKind _kind;
        private ProgramFrameTransform? _retainedTransform;
        private bool _legacyFallbackReported;
        private ExceptionDispatchInfo? _cleanupFailure;
        private int _ownerThreadId;
        private bool _initialized;
        private bool _disposed;
        private bool _producerClosed;
        private bool _toneMapNativeInput;

        /// <summary>True when a conversion is retained for the current
        /// span.</summary>
        internal bool Pending { get; set; }

        /// <summary>Whether this channel currently delivers frames.</summary>
        internal bool Eligible { get; set; }

        internal PortableProgramChannel(OutputPipeline pipeline)
        {
            ArgumentNullException.ThrowIfNull(pipeline);
            _pipeline = pipeline;
            // The output size is the start transform's size, or the configured size without a
            // transform.
            _width = pipeline._programFrameTransform?.Width ?? pipeline._config.Width;
            _height = pipeline._programFrameTransform?.Height ?? pipeline._config.Height;
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_height);
            // The output and configured sizes must all be even: a 1280 × 720 output with a 1920 ×
            // 1080 configuration passes, while a 1281-wide output throws.
            if (((_width | _height | pipeline._config.Width |
                pipeline._config.Height) & 1) != 0)
                throw new ArgumentException(
                    "Portable Program channel dimensions must be even.",
                    nameof(pipeline));
            _ = checked(_width * _height * 4);
            _ = checked(pipeline._config.Width * pipeline._config.Height * 4);
            _sampler = new OutputFrameSampler(pipeline._config.Fps, 1);
            _rawSampler = new OutputFrameSampler(pipeline._config.Fps, 1);
        }

        /// <summary>Initializes the channel on the compositor owner thread.</summary>
        internal void Initialize(SkiaGpuCompositor compositor)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(compositor);
            if (_ownerThreadId != 0)
                throw new InvalidOperationException(
                    "A portable Program channel can only be initialized once.");
            _ownerThreadId = Environment.CurrentManagedThreadId;
            _compositor = compositor;
            // Publishes the compositor's canvas size as the source geometry that
            // TrySetProgramFrameTransform validates against.
            Volatile.Write(ref _pipeline._programSourceGeometry,
                new ProgramSourceGeometry(compositor.CanvasWidth,
                    compositor.CanvasHeight));
            var plan = (_pipeline._videoEncoder as IProgramFrameGpuEncoder)?.ColorPlan;
            plan?.ValidateSceneInput(compositor.ColorPlan);
            // The portable scaling filter is passed only when an encoder exists; a raw consumer
            // changes how the channel is built.
            _processing = compositor.CreateProgramFrameChannel(_width, _height,
                _pipeline._programFrameTransform,
                _pipeline._videoEncoder is null
                    ? null
                    : _pipeline._portableOutputScaleFilter,
                _pipeline._programFrameConsumer is not null);
            _nativeInput = compositor.TryCreateProgramGpuInput(_pipeline._videoEncoder);
            if (plan?.IsHdr == true && _nativeInput is null)
                throw new NotSupportedException(
                    "HDR Program encoding requires the prepared P010 GPU input; SDR readback is not a fallback.");
            // Tone mapping applies when the scene is HDR and the encoder's plan is not HDR,
            // including when the encoder has no plan.
            _toneMapNativeInput = compositor.ColorPlan.IsHdr && plan?.IsHdr != true;
            if (_nativeInput is IAsyncProgramFrameGpuInput completionInput &&
                _pipeline._portableProgramDriver is { } driver)
            {
                completionInput.SetCompletionWake(driver.Wake);
            }
            _nv12Encoder = compositor.SupportsNv12Readback
                ? _pipeline._videoEncoder as IProgramFrameNv12Encoder
                : null;
            _cpuEncoder = _pipeline._videoEncoder as IProgramFrameCpuEncoder;
            // The kind is chosen by priority: a raw consumer first, then native GPU input, NV12
            // encoder, BGRA encoder, any other encoder as legacy BGRA, and None with no sink. An
            // encoder that offers both NV12 and BGRA on an NV12-capable compositor becomes
            // Nv12Encoder.
            _kind = _pipeline._programFrameConsumer is not null ? DeliveryKind.RawNv12
                : _nativeInput is not null ? DeliveryKind.NativeGpu
                : _nv12Encoder is not null ? DeliveryKind.Nv12Encoder
                : _cpuEncoder is not null ? DeliveryKind.BgraEncoder
                : _pipeline._videoEncoder is not null ? DeliveryKind.LegacyBgra
                : DeliveryKind.None;
            if (_kind == DeliveryKind.LegacyBgra)
                _legacyPixels = new byte[checked(_width * _height * 4)];
            _initialized = true;
        }

        /// <summary>The identity of this channel's CPU conversion, used to
        /// share it between members; the native GPU and empty kinds have
        /// none.</summary>
        internal bool TryGetConversionKey(out ProgramConversionKey key)
        {
            VerifyAccess();
            key = default;
            // Native GPU and empty kinds have no CPU conversion to share, so the key is left at
            // its default value.
            if (_kind is DeliveryKind.None or DeliveryKind.NativeGpu)
                return false;
            key = _processing!.GetConversionKey(
                _retainedTransform,
                _kind is DeliveryKind.RawNv12 or DeliveryKind.Nv12Encoder);
            return true;
        }

        /// <summary>Retains the newest transform for the closing span.
        /// Ineligible channels retain nothing.</summary>
        internal void CaptureBoundary()
        {
            VerifyAccess();
            if (!Eligible) return;
            // The transform is captured at the boundary, so a later live edit cannot change the
            // span being closed.
            _retainedTransform =
                Volatile.Read(ref _pipeline._latestProgramFrameTransform);
            // The span is marked pending only when there is a sink to deliver to.
            Pending = _pipeline._videoEncoder is not null ||
                      _pipeline._programFrameConsumer is not null;
        }

        /// <summary>True when nothing is pending, so the processing stack may
        /// be replaced for a source exchange.</summary>
        internal bool CanReconfigureSource
        {
            get
            {
                VerifyAccess();
                // An asynchronous GPU input must also drain its in-flight work before the source
                // can change.
                return !Pending && (_nativeInput is not IAsyncProgramFrameGpuInput asyncInput || asyncInput.TryDrain());
            }
        }

        /// <summary>Prepares replacement processing for a source with new
        /// geometry. Nothing is published until the exchange is committed.</summary>
        internal SourceExchange PrepareSourceExchange(SkiaSharp.SKImage source)
        {
            VerifyAccess();
            if (!CanReconfigureSource)
                throw new InvalidOperationException(
                    "Program deliveries must settle before a source exchange.");
            ProgramFrameTransform? transform;
            using (_pipeline._stopLock.EnterScope())
            using (_pipeline._disposeLock.EnterScope())
            {
                if (_pipeline._programGeometryReconfiguration)
                    throw new InvalidOperationException(
                        "Another source geometry transaction is active.");
                var geometry = _pipeline._programSourceGeometry!;
                // The transform is recomputed from the current geometry to the new source size,
                // under the locks, so no live edit interleaves with the exchange.
                transform = Volatile.Read(ref _pipeline._latestProgramFrameTransform)?
                    .WithSourceGeometry(geometry.Width, geometry.Height,
                        source.Width, source.Height);
                _pipeline._programGeometryReconfiguration = true;
            }

            SkiaProgramFrameChannel? processing = null;
            SkiaProgramFrameChannel? raw = null;
            try
            {
                processing = _compositor!.CreateProgramFrameChannel(_width, _height,
                    transform,
                    _pipeline._videoEncoder is null
                        ? null
                        : _pipeline._portableOutputScaleFilter,
                    _pipeline._programFrameConsumer is not null);
                processing.PrepareImage(source, transform);
                // Raw observer processing is rebuilt only if it already exists; the full-size
                // processing otherwise stays lazy in PublishCurrent.
                if (_rawProcessing is not null)
                {
                    raw = _compositor.CreateProgramFrameChannel(
                        _pipeline._config.Width, _pipeline._config.Height,
                        null, null, false);
                    raw.PrepareImage(source, null);
                }
                return new SourceExchange(this, processing, raw, transform!,
                    new ProgramSourceGeometry(source.Width, source.Height));
            }
            catch (Exception failure)
            {
                try
                {
                    try
                    {
                        processing?.Dispose();
                        raw?.Dispose();
                    }
                    catch (Exception cleanupFailure)
                    {
                        var combined = new AggregateException(
                            "Source preparation and cleanup failed.",
                            failure, cleanupFailure);
                        CompositorResourceQuarantine.Retain(
                            new object?[] { this, processing, raw }, combined);
                        throw new CompositorRenderCleanupException(combined);
                    }
                }
                finally
                {
                    // The reconfiguration flag is cleared on every failure path, so live edits
                    // resume even when cleanup itself failed.
                    using (_pipeline._stopLock.EnterScope())
                    using (_pipeline._disposeLock.EnterScope())
                        _pipeline._programGeometryReconfiguration = false;
                }
                throw;
            }
        }

        /// <summary>A prepared source exchange. Commit swaps the prepared
        /// processing into the channel and publishes the new geometry;
        /// Dispose releases whichever processing is not in use.</summary>
        internal sealed class SourceExchange : IDisposable
        {
            private readonly PortableProgramChannel _channel;
            private SkiaProgramFrameChannel? _otherProcessing;
            private SkiaProgramFrameChannel? _otherRaw;
            private readonly ProgramFrameTransform _transform;
            private readonly ProgramSourceGeometry _geometry;
            private bool _committed;
            private bool _disposed;

            internal SourceExchange(
                PortableProgramChannel channel,
                SkiaProgramFrameChannel processing,
                SkiaProgramFrameChannel? raw,
                ProgramFrameTransform transform,
                ProgramSourceGeometry geometry)
            {
                _channel = channel;
                _otherProcessing = processing;
                _otherRaw = raw;
                _transform = transform;
                _geometry = geometry;
            }

            /// <summary>Swaps the prepared channel(s) into the live member.</summary>
            internal void Commit()
            {
                _channel.VerifyAccess();
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_committed)
                    throw new InvalidOperationException("The source exchange is already committed.");
                (_channel._processing, _otherProcessing) =
                    (_otherProcessing!, _channel._processing);
                (_channel._rawProcessing, _otherRaw) =
                    (_otherRaw, _channel._rawProcessing);
                // The tuple swaps leave the old processing in the _other fields, where Dispose
                // releases it; without a commit, Dispose releases the prepared ones instead.
                var pipeline = _channel._pipeline;
                using (pipeline._stopLock.EnterScope())
                using (pipeline._disposeLock.EnterScope())
                {
                    Volatile.Write(ref pipeline._programSourceGeometry, _geometry);
                    Volatile.Write(ref pipeline._latestProgramFrameTransform, _transform);
                    pipeline._programGeometryReconfiguration = false;
                }
                // The channel's retained transform switches immediately, so the next delivery uses
                // the new geometry.
                _channel._retainedTransform = _transform;
                _committed = true;
            }

            public void Dispose()
            {
                _channel.VerifyAccess();
                if (_disposed) return;
                _otherProcessing?.Dispose();
                _otherProcessing = null;
                _otherRaw?.Dispose();
                _otherRaw = null;
                using var stop = _channel._pipeline._stopLock.EnterScope();
                using var dispose = _channel._pipeline._disposeLock.EnterScope();
                _channel._pipeline._programGeometryReconfiguration = false;
                _disposed = true;
            }
        }

        /// <summary>Delivers the retained span to this channel's sink; a
        /// refused interval consumes no conversion and is counted as
        /// dropped.</summary>
        internal void Deliver(
            SkiaSharp.SKImage source, long captureTimestampNs,
            ProgramFrameSpan span,
            PortableProgramConversionShares.Group? share = null)
        {
            // Pending is consumed before the access check, so a failing check still clears it.
            var pending = Pending;
            Pending = false; VerifyAccess();
            if (!pending) return;
            // Maps the program span onto this sink's frame grid; a span that maps to zero slots
            // delivers nothing and counts nothing.
            var mapped = _sampler.Map(span);
            if (mapped.SlotCount == 0) return;
            // The interval must be closed: the capture time cannot precede the span's end.
            if (captureTimestampNs < span.EndTimestampNs)
                throw new ArgumentOutOfRangeException(nameof(captureTimestampNs),
                    "Program delivery requires a closed interval.");
            // One-member share: nothing to share with.
            if (share is { Members: < 2 }) share = null;
            // Native and legacy kinds have their own paths; every remaining kind reserves first,
            // so a refused interval costs no conversion.
            switch (_kind)
            {
                case DeliveryKind.NativeGpu:
                    DeliverNative(source, captureTimestampNs, span, mapped);
                    break;
                case DeliveryKind.LegacyBgra:
                    DeliverLegacy(source, captureTimestampNs, mapped, share);
                    break;
                case DeliveryKind.None: break;
                default:
                    ProgramFrameReservation reservation;
                    try
                    {
                        reservation = _kind switch
                        {
                            DeliveryKind.RawNv12 => _pipeline._programFrameConsumer
                                !.TryReserveProgramNv12Frame(
                                    _width, _height, captureTimestampNs, span),
                            DeliveryKind.Nv12Encoder => _nv12Encoder!
                                .TryReserveProgramNv12Frame(
                                    _width, _height, captureTimestampNs, span),
                            _ => _cpuEncoder!.TryReserveProgramFrame(
                                _width, _height, checked(_width * 4),
                                captureTimestampNs, span)
                        };
                    }
                    catch
                    {
                        Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportConsumeFailed();
                        CountDropped(mapped.SlotCount);
                        throw;
                    }
                    if (!reservation.IsValid)
                    {
                        CountDropped(mapped.SlotCount);
                        Volatile.Read(ref _pipeline._runtimeMetrics)?
                            .AddSinkQueueDropped(mapped.SlotCount);
                        break;
                    }
                    ProgramFrameLease? shared = null;
                    try
                    {
                        // With a share group, the conversion may come from another member, and a
                        // sink that does not share frames receives a copy.
                        if (share is not null)
                            shared = share.Acquire(this, source, PackedFrameBytes);
                        else
                            ConvertInto(source, reservation.Destination);
                    }
                    catch
                    {
                        reservation.Cancel();
                        Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportDownloadFailed();
                        CountDropped(mapped.SlotCount);
                        throw;
                    }
                    var committed = false;
                    try
                    {
                        if (shared is null)
                            committed = reservation.Commit();
                        else
                        {
                            // A sink that cannot share frames gets a copy of the shared frame,
                            // which is counted separately.
                            if (!reservation.SharesFrames)
                                CountSharedFrameCopy();
                            committed = reservation.CommitShared(shared);
                        }
                    }
                    catch
                    {
                        Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportConsumeFailed();
                        CountDropped(mapped.SlotCount);
                        throw;
                    }
                    // A commit records every mapped slot as accepted; a refusal counts them as
                    // dropped.
                    if (committed) _pipeline.MarkRecordedFrames(mapped.SlotCount);
                    else
                    {
                        CountDropped(mapped.SlotCount);
                        Volatile.Read(ref _pipeline._runtimeMetrics)?
                            .AddSinkQueueDropped(mapped.SlotCount);
                    }
                    break;
            }
        }

        /// <summary>Converts the snapshot into <paramref name="destination"/>
        /// through this channel's processing. An unavailable snapshot
        /// throws.</summary>
        internal void ConvertInto(
            SkiaSharp.SKImage source, Span<byte> destination)
        {
            _pipeline.CountProgramConversion();
            Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportProgramCpuReadback();
            // NV12 kinds read planar NV12; every other kind reads BGRA. Either failure throws.
            if (_kind is DeliveryKind.RawNv12 or DeliveryKind.Nv12Encoder)
            {
                if (!_processing!.TryReadNv12(
                    source, _retainedTransform, destination))
                {
                    throw new InvalidOperationException(
                        "The Program channel is unavailable for NV12 readback.");
                }
            }
            else if (!_processing!.TryReadPixels(
                source, _retainedTransform, destination))
            {
                throw new InvalidOperationException(
                    "The Program channel is unavailable for BGRA readback.");
            }
        }

        /// <summary>A share group folded a conversion onto this frame.</summary>
        internal void CountSharedConversion()
        {
            Interlocked.Increment(ref _pipeline._programSharedConversionCount);
            Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportProgramSharedConversion();
        }

        /// <summary>
        /// NV12 needs 1.5 bytes per pixel and BGRA needs 4: at 1920 × 1080 that is 3,110,400 and
        /// 8,294,400 bytes.
        /// </summary>
        private int PackedFrameBytes => _kind is DeliveryKind.RawNv12 or DeliveryKind.Nv12Encoder
            ? checked(_width * _height * 3 / 2)
            : checked(_width * _height * 4);

        /// <summary>Counts a copy of a shared frame into a sink that does not
        /// share frames.</summary>
        internal void CountSharedFrameCopy() =>
            Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportProgramCpuFrameCopy();

        private void DeliverNative(
            SkiaSharp.SKImage source, long captureTimestampNs,
            ProgramFrameSpan span, OutputFrameSpan mapped)
        {
            ProgramFrameReservation reservation;
            // A reservation that throws counts the mapped slots as dropped before it is rethrown.
            try { reservation = _nativeInput!.TryReserveProgramFrame(captureTimestampNs, span); }
            catch { Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportConsumeFailed(); CountDropped(mapped.SlotCount); throw; }
            if (!reservation.IsValid)
            {
                CountDropped(mapped.SlotCount);
                Volatile.Read(ref _pipeline._runtimeMetrics)?.AddSinkQueueDropped(mapped.SlotCount);
                return;
            }

            SkiaSharp.SKImage image;
            try
            {
                // The conversion is counted before the image is prepared, whether or not
                // preparation succeeds.
                _pipeline.CountProgramConversion();
                // HDR scenes feeding an SDR native encoder are tone-mapped
                // at conversion.
                image = _toneMapNativeInput
                    ? _processing!.PrepareSdrImage(source, _retainedTransform)
                    : _processing!.PrepareImage(source, _retainedTransform);
            }
            catch { reservation.Cancel(); Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportDownloadFailed(); CountDropped(mapped.SlotCount); throw; }
            bool committed;
            // Encoding through the reservation either commits it or reports a refusal, and a
            // refusal counts the slots as dropped.
            try { committed = ProgramFrameReservationExtensions.EncodeReserved(_nativeInput!, image, reservation); }
            catch { Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportConsumeFailed(); CountDropped(mapped.SlotCount); throw; }
            if (committed)
            {
                _pipeline.MarkRecordedFrames(mapped.SlotCount);
                Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportProgramGpuFrame();
            }
            else
            {
                CountDropped(mapped.SlotCount);
                Volatile.Read(ref _pipeline._runtimeMetrics)?.AddSinkQueueDropped(mapped.SlotCount);
            }
        }

        private void DeliverLegacy(
            SkiaSharp.SKImage source, long captureTimestampNs,
            OutputFrameSpan mapped, PortableProgramConversionShares.Group? share)
        {
            // The warning is logged once per channel; every legacy frame is still counted as a
            // fallback frame.
            if (!_legacyFallbackReported)
            {
                _legacyFallbackReported = true;
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                    nameof(PortableProgramChannel),
                    $"Portable Program output {_width}x{_height} uses the legacy CPU fallback: its encoder has no " +
                    "program admission contract, so every interval is read back before the encoder can refuse it.");
            }
            Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportLegacyCpuFallbackFrame();
            ReadOnlySpan<byte> pixels;
            try
            {
                if (share is not null)
                    pixels = share.Acquire(this, source, PackedFrameBytes).Pixels;
                else { ConvertInto(source, _legacyPixels); pixels = _legacyPixels; }
            }
            catch { Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportDownloadFailed(); CountDropped(mapped.SlotCount); throw; }
            // The stride is width × 4, for example 5120 bytes at 1280 wide; the legacy encoder is
            // always handed the frame, with no reservation.
            try { _pipeline._videoEncoder!.EncodeCpuFrame(pixels, _width, _height, checked(_width * 4), captureTimestampNs); }
            catch { Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportConsumeFailed(); CountDropped(mapped.SlotCount); throw; }
            // The legacy encoder receives the frame once, however many slots
            // it covers.
            _pipeline.MarkRecordedFrames(1);
        }

        /// <summary>Publishes `current` to raw observers at
        /// `captureTimestampNs`. No frame counting.</summary>
        internal void PublishCurrent(
            SkiaSharp.SKImage current, long captureTimestampNs,
            ProgramFrameSpan nominalSpan)
        {
            VerifyAccess();
            var snapshotHandler = _pipeline.RawFrameReady;
            // Nothing is read back when the channel is ineligible, when no observer is subscribed,
            // or when the span maps to no raw slot.
            if (!Eligible || snapshotHandler is null || _rawSampler.Map(nominalSpan).SlotCount == 0)
                return;
            try
            {
                // Raw observers get the untransformed full-size canvas.
                _rawProcessing ??= _compositor!.CreateProgramFrameChannel(
                    _pipeline._config.Width, _pipeline._config.Height,
                    null, null, false);
                // The raw buffer is allocated at the configured size on first use and reused
                // afterwards.
                if (_rawPixels.Length == 0)
                    _rawPixels = new byte[checked(
                        _pipeline._config.Width * _pipeline._config.Height * 4)];
                if (!_rawProcessing.TryReadPixels(current, null, _rawPixels))
                    throw new InvalidOperationException(
                        "The current Program image is unavailable for raw BGRA observers.");
            }
            catch
            {
                Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportDownloadFailed();
                throw;
            }
            Volatile.Read(ref _pipeline._runtimeMetrics)?
                .ReportRawObserverReadback();
            _pipeline.InvokeRawFrameConsumers(
                snapshotHandler, _rawPixels, captureTimestampNs);
        }

        internal void ReportRender(RenderFramePacingDecision pacing)
        {
            VerifyAccess();
            if (!Eligible) return;
            // Only eligible channels report render attempts and lag, so inactive members do not
            // skew the metrics.
            Volatile.Read(ref _pipeline._runtimeMetrics)?.ReportRenderAttempted();
            if (pacing.LaggedFrameCount > 0)
            {
                Interlocked.Add(ref _pipeline._laggedFrameCount,
                    pacing.LaggedFrameCount);
                Volatile.Read(ref _pipeline._runtimeMetrics)?.AddRenderLagged(
                    pacing.LaggedFrameCount);
            }
        }

        private void CountDropped(long slots) =>
            MetricsExporter.DroppedFrames = Interlocked.Add(
                ref _pipeline._droppedFrameCount, slots);

        private void VerifyAccess()
        {
            _cleanupFailure?.Throw();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Every call must come from the thread that ran Initialize; an uninitialized channel
            // fails the same check.
            if (!_initialized || _ownerThreadId != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException(
                    "Portable Program channels require their initialized render owner thread.");
        }

        /// <summary>Stops further delivery and, for a native GPU input,
        /// closes the pipeline's Program GPU producer.</summary>
        internal void CloseProducer(Exception? failure)
        {
            // Closing before Initialize is allowed from any thread; afterwards only the owner
            // thread may close.
            if (_ownerThreadId != 0 &&
                _ownerThreadId != Environment.CurrentManagedThreadId)
            {
                throw new InvalidOperationException(
                    "Portable Program admission must close on its render owner thread.");
            }
            Pending = false;
            Eligible = false;
            // Pending and Eligible are cleared on every call, but the producer is closed once.
            if (_producerClosed) return;
            _producerClosed = true;
            if (_nativeInput is not null)
                _pipeline.CloseProgramGpuProducer(failure);
        }

        /// <summary>
        /// A channel without native input can be released at once; otherwise the encoder must have
        /// acknowledged the release and any asynchronous work must be drained.
        /// </summary>
        internal bool CanReleaseAfterProducerClose =>
            _nativeInput is null ||
            (_pipeline.ProgramGpuEncoderReleaseCompleted &&
                (_nativeInput is not IAsyncProgramFrameGpuInput asyncInput || asyncInput.TryDrain()));

        public void Dispose()
        {
            // The thread check and any earlier cleanup failure come before the disposed check, so
            // a quarantined channel keeps throwing.
            if (_ownerThreadId != 0 &&
                _ownerThreadId != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException(
                    "Portable Program channels must be released on their render owner thread.");
            _cleanupFailure?.Throw();
            if (_disposed) return;
            _disposed = true;
            Pending = false;
            Eligible = false;
            try
            {
                // The native input may be released only after the encoder
                // has acknowledged releasing it.
                if (_nativeInput is not null)
                    _pipeline.WaitForProgramGpuEncoderRelease();
                _nativeInput?.Dispose();
                _nativeInput = null;
                _processing?.Dispose();
                _processing = null;
                _rawProcessing?.Dispose();
                _rawProcessing = null;
                _compositor = null;
                _retainedTransform = null;
                _legacyPixels = [];
                _rawPixels = [];
            }
            catch (Exception exception)
            {
                // The failure is stored so VerifyAccess and Dispose rethrow it, and it is recorded
                // as the pipeline's cleanup failure, which DisposeCore reports.
                _cleanupFailure = ExceptionDispatchInfo.Capture(exception);
                _pipeline._compositorCleanupFailure = exception;
                // Keep the partially released resources alive rather than
                // releasing them again.
                CompositorResourceQuarantine.Retain(this, exception);
                throw;
            }
        }

        private enum DeliveryKind
        {
            None = 0,
            RawNv12 = 1,
            NativeGpu = 2,
            Nv12Encoder = 3,
            BgraEncoder = 4,
            LegacyBgra = 5,
        }
    }
}
