/*
 * Wraps a native CUDA denoising effect as a camera stage that takes CPU BGRA frames or D3D11 BGRA
 * textures and returns denoised pixels in the same form. Two native sessions are built at
 * initialization, one per strength level (0 and 1), and the configured strength picks which one
 * runs each frame. One lock guards all mutable state: frame calls only try to take it and count a
 * skipped frame when it is busy, while lifecycle calls wait for it. Status is written under the
 * lock and raised to StatusChanged after the lock is released. Any failure tears down bindings,
 * sessions and the CPU output buffer through ReleaseResources; a failed teardown marks cleanup
 * pending, which blocks Reset and Reconfigure until a later release succeeds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine.Interop;

namespace CallaVia.Studio.Effects.Maxine.Stages;

public sealed partial class MaxineCameraDenoiseStage : ICameraEffectStage, IGpuD3D11CameraFrameEffectStage
{
    /// <summary>
    /// Live native resource counts summed over both sessions, plus the D3D11 binding count, whether
    /// the CPU output buffer is allocated, and whether disposal finished; tests can use it to check
    /// that teardown left nothing behind.
    /// </summary>
    internal readonly record struct CleanupResourceSnapshot(int Sessions, int Effects, int Streams, int States,
        int StateArrays, int Images, int Pins, int Bindings, bool CpuOutput, bool DisposeCompleted);

    /// <summary>
    /// Checked for blankness in the constructor; whether the directory exists is checked only
    /// during initialization.
    /// </summary>
    private readonly string _modelDir;
    /// <summary>
    /// Guards every field below; frame paths use TryEnter so a busy stage drops the frame rather
    /// than stalling the caller.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// _weak runs at strength level 0 and _strong at level 1; both are null before initialization
    /// and after a successful release.
    /// </summary>
    private Session? _weak, _strong;
    /// <summary>
    /// Unmanaged buffer of _stride * _height bytes that receives CPU output; every returned CPU
    /// frame points into it, so the next processed frame overwrites it.
    /// </summary>
    private nint _output;
    /// <summary>
    /// _stride is always width * 4 (BGRA, 4 bytes per pixel) with no row padding.
    /// </summary>
    private int _width, _height, _stride;
    /// <summary>
    /// _disposeCompleted is set only when disposal released everything, so a later DisposeAsync
    /// retries; _cleanupPending is true while the last ReleaseResources reported failures.
    /// </summary>
    private bool _disposed, _disposeCompleted, _cleanupPending;
    private CameraEffectConfig _config;
    /// <summary>
    /// _initializationVersion is bumped by each InitializeAsync so background work from an older
    /// call can see it was superseded; _lastFrameVersion is the last processed CPU frame version,
    /// with 0 meaning none.
    /// </summary>
    private long _initializationVersion, _lastFrameVersion, _skippedFrames;
    /// <summary>
    /// Exponential moving average of per-frame processing time; 0 means no sample yet.
    /// </summary>
    private double _latencyMs;
    /// <summary>
    /// GPU path history: source version of the last produced output, a monotonic output counter,
    /// and the output version handed out for that source; zero means no cached GPU output.
    /// </summary>
    private long _lastGpuSourceVersion, _outputVersion, _lastGpuOutputVersion;
    /// <summary>
    /// The temporal denoiser state belongs to one input path; switching between CPU and GPU resets
    /// both sessions.
    /// </summary>
    private InputPath _lastInputPath;
    /// <summary>
    /// Replaced by a new instance on every change; Publish compares by reference to drop outdated
    /// snapshots.
    /// </summary>
    private StatusSnapshot _status = new(CameraEffectStatus.Unloaded, null);
    /// <summary>
    /// Cached D3D11 texture registrations keyed by device generation, texture handle and size; they
    /// depend on the sessions' streams, so sessions are kept until this is empty.
    /// </summary>
    private readonly Dictionary<MaxineD3D11ImageBindingKey, MaxineD3D11ImageBinding> _gpuBindings = new();

    public MaxineCameraDenoiseStage(string modelDir)
    {
        // Rejects null, empty or whitespace paths up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelDir);
        _modelDir = modelDir;
    }

    public string ProviderName => "NVIDIA Maxine VFX (Denoising)";
    /// <summary>
    /// Read without the lock through Volatile so any thread can poll status while a frame or
    /// initialization holds the gate.
    /// </summary>
    public CameraEffectStatus Status => Volatile.Read(in _status).Status;
    public string? StatusDetail => Volatile.Read(in _status).Detail;
    public double LastLatencyMs => Volatile.Read(in _latencyMs);
    public long SkippedFrameCount => Interlocked.Read(in _skippedFrames);
    public FrameSurfaceCapabilities AcceptedInputs => FrameSurfaceCapabilities.CpuBgra32 |
        FrameSurfaceCapabilities.GpuBgraTextureD3D11;
    public FrameSurfaceCapabilities ProducedOutputs => AcceptedInputs;
    public event Action<CameraEffectStatus, string?>? StatusChanged;
    /// <summary>
    /// Hooks called with a step name before each native cleanup or initialization call; with no
    /// hook set the calls are no-ops.
    /// </summary>
    internal Action<string>? BeforeCleanupCall { get; set; }
    internal Action<int, string>? BeforeInitializationCall { get; set; }

    internal CleanupResourceSnapshot GetCleanupResourceSnapshot()
    {
        // Taken so the counts come from one consistent state, not from a teardown in progress.
        using var _ = _gate.EnterScope();
        // A null session contributes zero to every count through the default struct.
        var weak = _weak?.Resources ?? default;
        var strong = _strong?.Resources ?? default;
        return new CleanupResourceSnapshot((_weak is not null ? 1 : 0) + (_strong is not null ? 1 : 0),
            weak.Effects + strong.Effects, weak.Streams + strong.Streams, weak.States + strong.States,
            weak.StateArrays + strong.StateArrays, weak.Images + strong.Images, weak.Pins + strong.Pins,
            _gpuBindings.Count, _output != 0, _disposeCompleted);
    }

    /// <summary>
    /// Accessors ignore subscribers, so handlers are never invoked; this stage produces no masks.
    /// </summary>
    public event Action<AiMaskFrame>? LowResMaskAvailable { add { } remove { } }

    /// <summary>
    /// Runs in two phases: a short locked check that marks the stage Loading, then native setup on
    /// a pool thread, again under the lock.
    /// </summary>
    public async ValueTask InitializeAsync(int width, int height, CameraEffectConfig config, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        long initializationVersion;
        StatusSnapshot started;
        using (var _ = _gate.EnterScope())
        {
            // Checked under the lock so it cannot race with DisposeAsync setting the flag.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Invalid strength throws synchronously, before the version bump, so a bad call does
            // not supersede a pending valid one.
            ValidateStrength(config.DenoiseStrength);
            // Any earlier call whose background work has not yet taken the lock will now see a
            // mismatch and return without touching state.
            initializationVersion = ++_initializationVersion;
            // Already loaded with the same geometry and config: nothing is reloaded and no status
            // is raised.
            if (Status == CameraEffectStatus.Ready && !_cleanupPending && _weak is not null && _strong is not null &&
                _width == width && _height == height && _config == config)
            {
                return;
            }

            _config = config;
            // Loading is set under the lock but raised after leaving it, so handlers never run
            // while the gate is held.
            started = SetStatus(CameraEffectStatus.Loading);
        }

        Publish(started);
        // CancellationToken.None keeps the lambda from being skipped, so it always reaches a
        // terminal status; cancellation is observed inside instead.
        await Task.Run(() =>
        {
            StatusSnapshot status;
            using (var _ = _gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // A newer InitializeAsync owns state and status now, so this run leaves them
                // alone.
                if (initializationVersion != _initializationVersion) return;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Earlier sessions, bindings and buffer must be gone before reallocation; if
                    // they cannot be released, initialization stops here and the stage ends up
                    // Faulted.
                    if (ReleaseResources() is { } cleanupFailure) throw cleanupFailure;
                    // Example: 1920×1080 passes, 1921×1080 or 0×720 throws and maps to
                    // UnsupportedGeometry.
                    if (width <= 0 || height <= 0 || width > 1920 || height > 1080)
                        throw new UnsupportedGeometryException($"Denoising supports positive dimensions up to 1920×1080; got {width}×{height}.");
                    if (!Directory.Exists(_modelDir)) throw new DirectoryNotFoundException($"Models directory not found: {_modelDir}");
                    // For 1920×1080 the stride is 7680 bytes and the output buffer 7680 * 1080 =
                    // 8,294,400 bytes; checked turns overflow into an exception rather than a
                    // wrong size.
                    _width = width; _height = height; _stride = checked(width * 4);
                    _output = Marshal.AllocHGlobal(checked(_stride * height));
                    // Level 0 session; the weak one is built first, and cancellation is checked
                    // between the two builds.
                    Session.Create(ref _weak, _modelDir, width, height, 0, BeforeCleanup, BeforeInitializationCall);
                    ct.ThrowIfCancellationRequested();
                    Session.Create(ref _strong, _modelDir, width, height, 1, BeforeCleanup, BeforeInitializationCall);
                    ct.ThrowIfCancellationRequested();
                    // A fresh load has no processed frames, so version ordering and latency start
                    // over.
                    _lastFrameVersion = 0;
                    Volatile.Write(ref _latencyMs, 0);
                    status = SetStatus(CameraEffectStatus.Ready);
                }
                catch (OperationCanceledException)
                {
                    // Everything is released on cancellation; the stage is Unloaded if that
                    // succeeded, otherwise Faulted with the cleanup message.
                    var failure = ReleaseResources();
                    status = failure is null ? SetStatus(CameraEffectStatus.Unloaded, "Initialization cancelled")
                        : SetStatus(CameraEffectStatus.Faulted, failure.Message);
                }
                catch (Exception e)
                {
                    // When cleanup also fails the exceptions are wrapped together, and StatusFor
                    // maps an AggregateException to plain Faulted regardless of the inner error.
                    if (ReleaseResources() is { } cleanupFailure) e = new AggregateException(e, cleanupFailure);
                    status = SetStatus(StatusFor(e), e.Message);
                }
            }
            // Published after the lock is released; Publish skips it if a newer status was set
            // meanwhile.
            Publish(status);
            // Cancellation is raised to the caller only after the stage has reached and published
            // its terminal status.
            ct.ThrowIfCancellationRequested();
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Swaps config without reloading sessions, so geometry cannot change here; a failure releases
    /// everything, sets Faulted and throws.
    /// </summary>
    public void Reconfigure(CameraEffectConfig config)
    {
        StatusSnapshot? publish = null; Exception? failure = null;
        using (var _ = _gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Resetting sessions whose teardown failed earlier is refused; InitializeAsync or
            // DisposeAsync must retry the release first.
            if (_cleanupPending) throw new InvalidOperationException("Native cleanup must complete before reconfiguration.");
            ValidateStrength(config.DenoiseStrength);
            // ValidateStrength above has already run, so ApplyConfig only sees strengths in [0,1].
            try { ApplyConfig(config); }
            catch (Exception e)
            {
                var cleanupFailure = ReleaseResources();
                failure = cleanupFailure is null ? e : new AggregateException(e, cleanupFailure);
                publish = SetStatus(CameraEffectStatus.Faulted, failure.Message);
            }
        }

        if (publish is not null) Publish(publish);
        if (failure is not null) throw new InvalidOperationException("Denoising reconfiguration failed.", failure);
    }

    private void ApplyConfig(CameraEffectConfig config)
    {
        // Temporal state is reset only when the on/off flag or the resolved level changes.
        // Example: 0.6 to 0.9 both resolve to 1 and keep history; 0.4 to 0.6 moves from 0 to 1 and
        // resets.
        if (_config.DenoiseEnabled != config.DenoiseEnabled ||
            ResolveStrength(_config.DenoiseStrength) != ResolveStrength(config.DenoiseStrength))
        {
            // Both sessions are reset, since the idle one's history is stale once the other has
            // been used.
            _weak?.Reset(); _strong?.Reset(); _lastFrameVersion = 0; InvalidateGpuHistory();
        }

        _config = config;
    }

    /// <summary>
    /// Clears temporal history in both sessions without reloading them; a native failure releases
    /// everything and throws.
    /// </summary>
    public void Reset()
    {
        StatusSnapshot? publish = null; Exception? failure = null;
        using (var _ = _gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_cleanupPending) throw new InvalidOperationException("Native cleanup must complete before reset.");
            // A failing reset means the native state cannot be trusted, so all resources are
            // released.
            try { _weak?.Reset(); _strong?.Reset(); }
            catch (Exception e)
            {
                var cleanupFailure = ReleaseResources();
                failure = cleanupFailure is null ? e : new AggregateException(e, cleanupFailure);
                publish = SetStatus(CameraEffectStatus.Faulted, failure.Message);
            }

            // Version and GPU history are cleared even on failure, so no later frame is compared
            // against old versions.
            _lastFrameVersion = 0; InvalidateGpuHistory();
            Volatile.Write(ref _latencyMs, 0);
        }
        if (publish is not null) Publish(publish);
        if (failure is not null) throw new InvalidOperationException("Denoising reset failed.", failure);
    }

    /// <summary>
    /// CPU path: copies the BGRA frame to the GPU, runs the selected session, and copies the result
    /// into _output; returns false and counts a skip whenever the frame is not processed.
    /// </summary>
    public bool TryProcessFrame(in FrameSurface input, out FrameSurface output)
    {
        output = FrameSurface.Empty;
        // Non-blocking: a frame arriving during initialization, reset or another frame is dropped,
        // not queued.
        if (!_gate.TryEnter())
        {
            Interlocked.Increment(ref _skippedFrames);
            return false;
        }

        StatusSnapshot? failure = null;
        double latency;
        try
        {
            // Rows may be padded (stride at least _stride). Version 0 means unversioned and is
            // always processed; positive versions must increase while on the CPU path, so after 7
            // a repeated 7 is skipped and 8 runs.
            if (_disposed || Status != CameraEffectStatus.Ready || !_config.DenoiseEnabled ||
                input.Capability != FrameSurfaceCapabilities.CpuBgra32 || input.CpuPtr == 0 ||
                input.Width != _width || input.Height != _height || input.CpuStride < _stride ||
                input.FrameVersion < 0 || (_lastInputPath == InputPath.Cpu && input.FrameVersion > 0 && input.FrameVersion <= _lastFrameVersion))
            { Interlocked.Increment(ref _skippedFrames); return false; }

            var started = Stopwatch.GetTimestamp();
            // Coming from the GPU path or after a reset, both sessions' history is cleared before
            // the first CPU frame.
            if (_lastInputPath != InputPath.Cpu)
            {
                _weak?.Reset(); _strong?.Reset(); _lastFrameVersion = 0; InvalidateGpuHistory();
                _lastInputPath = InputPath.Cpu;
            }
            (ResolveStrength(_config.DenoiseStrength) == 0 ? _weak : _strong)!.Process(input.CpuPtr, input.CpuStride, _output, _stride);
            // Unversioned frames leave the last version unchanged so they do not reset ordering.
            if (input.FrameVersion > 0) _lastFrameVersion = input.FrameVersion;
            latency = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // First sample is taken as is, later ones weigh 10%: 10 ms then 20 ms gives 10 * 0.9 +
            // 20 * 0.1 = 11 ms.
            Volatile.Write(ref _latencyMs, _latencyMs == 0 ? latency : _latencyMs * 0.9 + latency * 0.1);
            // Keeps the input's size and version but points at the stage's buffer, valid only
            // until the next processed frame; GPU handles are cleared so callers do not use the
            // input's textures.
            output = input with { CpuPtr = _output, CpuStride = _stride, GpuTexture = 0, CudaPtr = 0 };
            return true;
        }
        catch (Exception e)
        {
            // Any processing error tears down native resources, so later frames are skipped until
            // InitializeAsync reloads.
            Interlocked.Increment(ref _skippedFrames);
            if (ReleaseResources() is { } cleanupFailure) e = new AggregateException(e, cleanupFailure);
            failure = SetStatus(StatusFor(e), e.Message);
            return false;
        }
        finally { _gate.Exit(); if (failure is not null) Publish(failure); }
    }

    /// <summary>
    /// Marks the stage disposed so other calls stop, then releases everything; if release fails,
    /// _disposeCompleted stays false and a later call tries again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StatusSnapshot status;
        Exception? releaseFailure;
        using (var _ = _gate.EnterScope())
        {
            if (_disposeCompleted) return;
            _disposed = true;
            releaseFailure = ReleaseResources();
            _disposeCompleted = releaseFailure is null;
            status = releaseFailure is null ? SetStatus(CameraEffectStatus.Unloaded, "Disposed")
                : SetStatus(CameraEffectStatus.Faulted, releaseFailure.Message);
        }
        Publish(status);
        // The release error reaches the caller through the awaited result, after the Faulted
        // status has been raised.
        if (releaseFailure is not null) await ValueTask.FromException(releaseFailure).ConfigureAwait(false);
    }

    /// <summary>
    /// Must run under the gate. Order matters: bindings first, sessions only once no binding
    /// remains, and the CPU buffer only once both sessions and all bindings are gone; anything that
    /// fails stays in place for a later retry.
    /// </summary>
    private Exception? ReleaseResources()
    {
        var failures = new List<Exception>();
        ReleaseD3D11Bindings(failures);
        // Bindings left after a failed stream sync or dispose keep both sessions alive, because
        // bindings are synchronized against the sessions' streams.
        if (_gpuBindings.Count == 0)
        {
            // The field is cleared only after Dispose returns, so a session whose teardown threw
            // can be retried later.
            try { _weak?.Dispose(); _weak = null; } catch (Exception ex) { failures.Add(ex); }
            try { _strong?.Dispose(); _strong = null; } catch (Exception ex) { failures.Add(ex); }
        }
        if (_weak is null && _strong is null && _gpuBindings.Count == 0 && _output != 0)
        {
            try { BeforeCleanup("CpuOutput"); Marshal.FreeHGlobal(_output); _output = 0; }
            catch (Exception ex) { failures.Add(ex); }
        }

        // Frame ordering and GPU cache are cleared even when some resources remain.
        _lastFrameVersion = 0; InvalidateGpuHistory();
        // Any failure marks cleanup pending, which Reset and Reconfigure refuse to pass.
        _cleanupPending = failures.Count > 0;
        return failures.Count == 0 ? null : new AggregateException("Denoising cleanup failed.", failures);
    }

    private void BeforeCleanup(string call) => BeforeCleanupCall?.Invoke(call);

    /// <summary>
    /// Below 0.5 selects level 0, anything else level 1: 0.49 gives 0, 0.5 and 1.0 give 1; NaN
    /// would give 1, but ValidateStrength rejects it first.
    /// </summary>
    internal static int ResolveStrength(float strength) => !(strength < 0.5f) ? 1 : 0;

    /// <summary>
    /// Accepts 0 and 1 inclusive; NaN and infinities are rejected by IsFinite.
    /// </summary>
    private static void ValidateStrength(float strength)
    {
        if (!float.IsFinite(strength) || strength is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(strength), strength, "Strength must be finite and within [0,1].");
    }

    /// <summary>
    /// Always a new instance, so Publish can tell two equal-valued snapshots apart by reference.
    /// </summary>
    private StatusSnapshot SetStatus(CameraEffectStatus status, string? detail = null)
    {
        var value = new StatusSnapshot(status, detail);
        Volatile.Write(ref _status, value);
        return value;
    }

    private void Publish(StatusSnapshot value)
    {
        // A snapshot replaced before it is raised is dropped, so a slow publisher cannot report an
        // outdated status after a newer one.
        if (!ReferenceEquals(value, Volatile.Read(in _status))) return;
        // Handler exceptions are swallowed so a subscriber cannot break a lifecycle or frame call.
        try { StatusChanged?.Invoke(value.Status, value.Detail); }
        catch (Exception) { }
    }

    /// <summary>
    /// Errors not matched here, including any AggregateException, map to Faulted.
    /// </summary>
    private static CameraEffectStatus StatusFor(Exception error) => error switch
    {
        UnsupportedGeometryException => CameraEffectStatus.UnsupportedGeometry,
        DllNotFoundException or DirectoryNotFoundException => CameraEffectStatus.ModelNotFound,
        NativeFailure { Status: NvCVStatus.NVCV_ERR_WRONGSIZE or NvCVStatus.NVCV_ERR_TOOBIG or NvCVStatus.NVCV_ERR_TOOSMALL or NvCVStatus.NVCV_ERR_RESOLUTION } => CameraEffectStatus.UnsupportedGeometry,
        NativeFailure { Status: NvCVStatus.NVCV_ERR_WRONGGPU or NvCVStatus.NVCV_ERR_UNSUPPORTEDGPU } => CameraEffectStatus.GpuUnavailable,
        _ => CameraEffectStatus.Faulted
    };

    /// <summary>
    /// Turns any non-success native status into a NativeFailure that names the call; CPU path
    /// errors carry no GPU diagnostic.
    /// </summary>
    private static void Check(string call, NvCVStatus status)
    {
        if (status != NvCVStatus.NVCV_SUCCESS) throw new NativeFailure(call, status, GpuD3D11CameraFrameEffectDiagnostic.None, null);
    }

    private sealed record StatusSnapshot(CameraEffectStatus Status, string? Detail);

    private sealed class UnsupportedGeometryException(string message) : Exception(message);

    private sealed partial class NativeFailure : Exception
    {
        /// <summary>
        /// Status keeps the native error code; Diagnostic tells which GPU step failed.
        /// </summary>
        public NvCVStatus Status { get; }
        public GpuD3D11CameraFrameEffectDiagnostic Diagnostic { get; }
    }

    private readonly record struct SessionResourceSnapshot(int Effects, int Streams, int States, int StateArrays, int Images, int Pins);

    /// <summary>
    /// One native effect instance with its own CUDA stream and temporal state. Images 0 and 1 are
    /// planar float input and output, image 2 is interleaved BGRA bytes, used as staging on upload
    /// and as the conversion target on the GPU path, and image 3 is staging for download.
    /// </summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// The descriptor array is pinned for the session's lifetime so the addresses passed to
        /// SetImage do not move.
        /// </summary>
        private readonly NvCVImage[] _images = new NvCVImage[4];
        private GCHandle _imagePin;
        private nint _effect, _stream, _state, _stateArray;
        private readonly uint _width, _height;
        private readonly Action<string> _beforeCleanup;
        /// <summary>
        /// Counts an image as live if any of its native pointers is set, matching the test Dispose
        /// uses to decide which images to free.
        /// </summary>
        public SessionResourceSnapshot Resources => new((_effect != 0 ? 1 : 0), (_stream != 0 ? 1 : 0),
            (_state != 0 ? 1 : 0), (_stateArray != 0 ? 1 : 0),
            _images.Count(image => image.Pixels != 0 || image.DeletePtr != 0 || image.DeleteProc != 0),
            _imagePin.IsAllocated ? 1 : 0);
        private Session(int width, int height, Action<string> beforeCleanup)
        {
            _width = (uint)width; _height = (uint)height; _beforeCleanup = beforeCleanup;
            // Pinned in the constructor so every built session owns a pin that Dispose frees last.
            _imagePin = GCHandle.Alloc(_images, GCHandleType.Pinned);
        }

        /// <summary>
        /// The session is stored in owner before any native call, so if a step throws the partly
        /// built session stays reachable and ReleaseResources frees what was made. Load is last,
        /// after images and state are bound.
        /// </summary>
        public static void Create(ref Session? owner, string models, int width, int height, int strength,
            Action<string>? beforeCleanup, Action<int, string>? beforeInitialization)
        {
            var session = new Session(width, height, beforeCleanup!); owner = session;
            beforeInitialization?.Invoke(strength, "CreateEffect");
            Check("CreateEffect(Denoising)", NvVFXAPI.NvVFX_CreateEffect("Denoising", out session._effect));
            Check("Set ModelDir", NvVFXAPI.NvVFX_SetString(session._effect, "ModelDir", models));
            Check("CudaStreamCreate", NvVFXAPI.NvVFX_CudaStreamCreate(out session._stream));
            Check("Set CudaStream", NvVFXAPI.NvVFX_SetCudaStream(session._effect, "CudaStream", session._stream));
            Check("Get StrengthLevels", NvVFXAPI.NvVFX_GetU32(session._effect, "StrengthLevels", out var levels));
            // The stage maps every config onto levels 0 and 1, so a model reporting any other
            // level count is rejected.
            if (levels != 2) throw new InvalidOperationException($"Unqualified Denoising StrengthLevels={levels}; expected 2.");
            // The integer level is passed as a float, 0.0 or 1.0.
            Check("Set Strength", NvVFXAPI.NvVFX_SetF32(session._effect, "Strength", strength));
            session.Alloc(0, NvCVImagePixelFormat.NVCV_BGR, NvCVImageComponentType.NVCV_F32, NvCVLayout.NVCV_PLANAR);
            session.Alloc(1, NvCVImagePixelFormat.NVCV_BGR, NvCVImageComponentType.NVCV_F32, NvCVLayout.NVCV_PLANAR);
            session.Alloc(2, NvCVImagePixelFormat.NVCV_BGRA, NvCVImageComponentType.NVCV_U8, NvCVLayout.NVCV_INTERLEAVED);
            session.Alloc(3, NvCVImagePixelFormat.NVCV_BGR, NvCVImageComponentType.NVCV_F32, NvCVLayout.NVCV_PLANAR);
            Check("Set InputImage", NvVFXAPI.NvVFX_SetImage(session._effect, "SrcImage0", in session._images[0]));
            Check("Set OutputImage", NvVFXAPI.NvVFX_SetImage(session._effect, "DstImage0", in session._images[1]));
            Check("AllocateState", NvVFXAPI.NvVFX_AllocateState(session._effect, out session._state));
            // One-element unmanaged array holding the state handle, which is the form the effect's
            // State parameter takes.
            session._stateArray = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(session._stateArray, session._state);
            Check("Set State", NvVFXAPI.NvVFX_SetStateObjectHandleArray(session._effect, "State", session._stateArray));
            beforeInitialization?.Invoke(strength, "Load");
            Check("Load", NvVFXAPI.NvVFX_Load(session._effect));
        }

        /// <summary>
        /// All four images live in GPU memory at the session's size, one component plane per call.
        /// </summary>
        private void Alloc(int index, NvCVImagePixelFormat format, NvCVImageComponentType type, NvCVLayout layout)
            => Check("NvCVImage_Alloc", NvCVImageAPI.NvCVImage_Alloc(ref _images[index], _width, _height, format, type, layout, NvCVMemSpace.NVCV_GPU, 1));

        /// <summary>
        /// Upload scales bytes by 1/255 into [0,1] floats, the effect runs, download scales by 255
        /// back to bytes; the stream is synchronized before returning so the caller's buffer is
        /// complete.
        /// </summary>
        public void Process(nint input, int inputStride, nint output, int outputStride)
        {
            var src = new NvCVImage(); var dst = new NvCVImage();
            Check("Init CPU input", NvCVImageAPI.NvCVImage_Init(ref src, _width, _height, inputStride, input,
                NvCVImagePixelFormat.NVCV_BGRA, NvCVImageComponentType.NVCV_U8, NvCVLayout.NVCV_INTERLEAVED, NvCVMemSpace.NVCV_CPU, 1));
            Check("Init CPU output", NvCVImageAPI.NvCVImage_Init(ref dst, _width, _height, outputStride, output,
                NvCVImagePixelFormat.NVCV_BGRA, NvCVImageComponentType.NVCV_U8, NvCVLayout.NVCV_INTERLEAVED, NvCVMemSpace.NVCV_CPU, 1));
            // Image 2 serves as the staging buffer for the CPU-to-GPU conversion.
            Check("Upload", NvCVImageAPI.NvCVImage_Transfer(in src, in _images[0], 1f / 255, _stream, ref _images[2]));
            Check("Run", NvVFXAPI.NvVFX_Run(_effect, 0));
            Check("Download", NvCVImageAPI.NvCVImage_Transfer(in _images[1], in dst, 255, _stream, ref _images[3]));
            Check("Synchronize", NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream));
        }
        /// <summary>
        /// Clears the temporal history kept in _state, so the next frame is denoised without
        /// reference to earlier ones.
        /// </summary>
        public void Reset() => Check("ResetState", NvVFXAPI.NvVFX_ResetState(_effect, _state));

        /// <summary>
        /// Order: sync the stream, free state (needs the effect), destroy the effect, free the
        /// state array, free images, destroy the stream, unpin. Each handle is zeroed after
        /// release, so a retry skips finished steps; a throwing step leaves the rest for the retry.
        /// </summary>
        public void Dispose()
        {
            // If pending GPU work cannot be synchronized, this throws before anything is freed.
            SynchronizeForCleanup();
            if (_state != 0)
            {
                _beforeCleanup("DeallocateState");
                Check("DeallocateState", NvVFXAPI.NvVFX_DeallocateState(_effect, _state));
                _state = 0;
            }

            if (_effect != 0)
            {
                _beforeCleanup("DestroyEffect");
                NvVFXAPI.NvVFX_DestroyEffect(_effect);
                _effect = 0;
            }

            if (_stateArray != 0)
            {
                Marshal.FreeHGlobal(_stateArray);
                _stateArray = 0;
            }

            var failures = new List<Exception>();
            // Image failures are collected so one bad image does not stop the others from being
            // freed.
            for (var i = 0; i < _images.Length; i++)
            {
                // Copied per iteration so each lambda frees its own image index.
                var captured = i;
                if (_images[i].Pixels != 0 || _images[i].DeletePtr != 0 || _images[i].DeleteProc != 0)
                    CleanSession("DeallocImage[" + captured + "]",
                        () =>
                        {
                            NvCVImageAPI.NvCVImage_Dealloc(ref _images[captured]);
                            _images[captured] = default;
                        });
            }

            // The stream and pin are kept when any image failed, so the retry still has them.
            if (failures.Count > 0)
                throw new AggregateException("Denoising image cleanup failed.", failures);

            if (_stream != 0)
            {
                _beforeCleanup("CudaStreamDestroy");
                Check("CudaStreamDestroy", NvVFXAPI.NvVFX_CudaStreamDestroy(_stream));
                _stream = 0;
            }

            // Unpinned last, after every native user of the descriptors has been released.
            if (_imagePin.IsAllocated)
            {
                _beforeCleanup("DescriptorPin");
                _imagePin.Free();
            }

            // Wraps one release step: the hook runs first and any exception lands in failures.
            void CleanSession(string name, Action release)
            {
                try { _beforeCleanup(name); release(); }
                catch (Exception e) { failures.Add(e); }
            }
        }
        /// <summary>
        /// Waits for queued GPU work so resources it uses can be released; a session with no stream
        /// has nothing to wait for.
        /// </summary>
        public void SynchronizeForCleanup()
        {
            if (_stream == 0) return;
            _beforeCleanup("Synchronize");
            Check("Synchronize", NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream));
        }
        /// <summary>
        /// Maps the input texture, converts its BGRA bytes into planar float image 0 scaled by
        /// 1/255, then runs the effect on the session's stream.
        /// </summary>
        public void ProcessGpuInput(MaxineD3D11ImageBinding input)
        {
            TransferMapped(input, in _images[0], true);
            CheckGpu("Denoising Run", NvVFXAPI.NvVFX_Run(_effect, 0), GpuD3D11CameraFrameEffectDiagnostic.EffectRunFailed);
        }
        /// <summary>
        /// Converts planar output to BGRA bytes in image 2 (×255), copies that into the output
        /// texture at scale 1, then synchronizes so the texture is written before the caller uses
        /// it.
        /// </summary>
        public void CopyGpuOutput(MaxineD3D11ImageBinding output)
        {
            CheckGpu("Convert denoised planar output", NvCVImageAPI.NvCVImage_TransferNoStaging(in _images[1], in _images[2], 255, _stream, 0),
                GpuD3D11CameraFrameEffectDiagnostic.OutputConversionFailed);
            TransferMapped(output, in _images[2], false);
            Synchronize();
        }
        public void Synchronize()
        {
            CheckGpu("CUDA synchronize", NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream), GpuD3D11CameraFrameEffectDiagnostic.DeviceSynchronizationFailed);
        }
        /// <summary>
        /// The direction flag picks both the copy direction and which diagnostics a failure
        /// reports.
        /// </summary>
        private void TransferMapped(MaxineD3D11ImageBinding binding, in NvCVImage planar, bool inputDirection)
        {
            // Holds the binding's use scope across map, transfer and unmap.
            using var _ = binding.EnterImageUse();
            var mapDiagnostic = inputDirection ? GpuD3D11CameraFrameEffectDiagnostic.InputMapFailed : GpuD3D11CameraFrameEffectDiagnostic.OutputMapFailed;
            var transferDiagnostic = inputDirection ? GpuD3D11CameraFrameEffectDiagnostic.InputConversionFailed : GpuD3D11CameraFrameEffectDiagnostic.OutputConversionFailed;
            var unmapDiagnostic = inputDirection ? GpuD3D11CameraFrameEffectDiagnostic.InputUnmapFailed : GpuD3D11CameraFrameEffectDiagnostic.OutputUnmapFailed;
            CheckGpu("D3D11 map", NvCVImageAPI.NvCVImage_MapResource(ref binding.Image, _stream), mapDiagnostic);
            NvCVStatus transferStatus, unmapStatus;
            try
            {
                // Input copies texture to planar with byte-to-float scaling; output copies already
                // byte-range BGRA into the texture unscaled.
                transferStatus = inputDirection ? NvCVImageAPI.NvCVImage_TransferNoStaging(in binding.Image, in planar, 1f / 255, _stream, 0) : NvCVImageAPI.NvCVImage_TransferNoStaging(in planar, in binding.Image, 1f, _stream, 0);
            }
            finally { unmapStatus = NvCVImageAPI.NvCVImage_UnmapResource(ref binding.Image, _stream); }
            // Unmap always runs after a mapped transfer; a transfer error is reported first with
            // the unmap status attached only when unmap also failed.
            if (transferStatus != NvCVStatus.NVCV_SUCCESS)
                throw new NativeFailure("D3D11 transfer", transferStatus, transferDiagnostic,
                    unmapStatus == NvCVStatus.NVCV_SUCCESS ? null : unmapStatus);
            CheckGpu("D3D11 unmap", unmapStatus, unmapDiagnostic);
        }
    }

    /// <summary>
    /// None means no history, so the next frame on either path resets the sessions.
    /// </summary>
    private enum InputPath { None, Cpu, Gpu }

    /// <summary>
    /// GPU path: validates the request, runs the selected session from the input texture into the
    /// output texture, or replays the cached result for a repeated source version.
    /// </summary>
    public GpuD3D11CameraFrameEffectResult ProcessGpuD3D11Frame(in GpuD3D11CameraFrameEffectRequest request)
    {
        // Busy stage: the frame is reported Skipped, not Faulted, so the caller can try again.
        if (!_gate.TryEnter()) { Interlocked.Increment(ref _skippedFrames); return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.OneFrameBudgetTimeout, "Inference is busy", GpuD3D11CameraFrameEffectStatus.Skipped); }
        StatusSnapshot? failure = null;
        try
        {
            if (_disposed) return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.LifecycleGate, "Disposed", GpuD3D11CameraFrameEffectStatus.Faulted);
            if (Status != CameraEffectStatus.Ready) return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.OneFrameBudgetTimeout, StatusDetail, GpuD3D11CameraFrameEffectStatus.Skipped);
            if (!_config.DenoiseEnabled) return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.None, null, GpuD3D11CameraFrameEffectStatus.Unavailable);
            // Input and output must be distinct nonzero textures at the initialized size, with
            // positive source and device versions.
            if (request.InputBgraTexture == 0 || request.OutputBgraTexture == 0 || request.InputBgraTexture == request.OutputBgraTexture || request.SourceFrameVersion <= 0 || request.DeviceGeneration <= 0 || request.Width != _width || request.Height != _height)
                return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.InvalidInput, "Distinct BGRA targets, positive source/device versions and initialized geometry are required.", GpuD3D11CameraFrameEffectStatus.Faulted);
            if (request.Width > 1920 || request.Height > 1080) return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.UnsupportedGeometry, "Denoising maximum geometry is 1920×1080.", GpuD3D11CameraFrameEffectStatus.Faulted);
            // Only older sources are rejected; an equal version falls through as a replay.
            if (_lastInputPath == InputPath.Gpu && request.SourceFrameVersion < _lastGpuSourceVersion) return GpuFailure(GpuD3D11CameraFrameEffectDiagnostic.StaleFrameGeneration, "Older source version cannot publish cached replacement pixels.", GpuD3D11CameraFrameEffectStatus.Faulted);
            // First GPU frame after CPU use, a reset or a release clears both sessions' history.
            if (_lastInputPath != InputPath.Gpu) { _weak!.Reset(); _strong!.Reset(); _lastFrameVersion = 0; InvalidateGpuHistory(); _lastInputPath = InputPath.Gpu; }
            // Example: source 5 produced output version 3; a repeated 5 skips inference, re-copies
            // image 1 into the output texture and returns CachedOutput with version 3.
            var replay = request.SourceFrameVersion == _lastGpuSourceVersion && _lastGpuOutputVersion > 0;
            var started = Stopwatch.GetTimestamp();
            var output = GetBinding(request.OutputBgraTexture, request);
            var session = ResolveStrength(_config.DenoiseStrength) == 0 ? _weak! : _strong!;
            // On replay the input texture is never registered or read.
            if (!replay) session.ProcessGpuInput(GetBinding(request.InputBgraTexture, request));
            session.CopyGpuOutput(output);
            // The output counter only grows on fresh results, and checked throws rather than
            // wrapping.
            if (!replay) { _lastGpuSourceVersion = request.SourceFrameVersion; _lastGpuOutputVersion = checked(++_outputVersion); }
            var latency = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            Volatile.Write(ref _latencyMs, _latencyMs == 0 ? latency : _latencyMs * 0.9 + latency * 0.1);
            return new GpuD3D11CameraFrameEffectResult(replay ? GpuD3D11CameraFrameEffectStatus.CachedOutput : GpuD3D11CameraFrameEffectStatus.Produced, GpuD3D11CameraFrameEffectDiagnostic.None, 0, null, _lastGpuOutputVersion, request.SourceFrameVersion, _width, _height);
        }
        catch (Exception e)
        {
            Interlocked.Increment(ref _skippedFrames);
            // Native errors keep their step diagnostic and code; anything else is reported as an
            // inference failure with code 0.
            var diagnostic = e is NativeFailure native ? native.Diagnostic : GpuD3D11CameraFrameEffectDiagnostic.InferenceExecutionFailed;
            var status = e is NativeFailure native2 ? (int)native2.Status : 0;
            // As on the CPU path, any error tears down native resources and the stage needs
            // InitializeAsync again.
            if (ReleaseResources() is { } cleanupFailure) e = new AggregateException(e, cleanupFailure);
            failure = SetStatus(StatusFor(e), e.Message);
            return new GpuD3D11CameraFrameEffectResult(GpuD3D11CameraFrameEffectStatus.Faulted, diagnostic, status, e.Message, 0, 0, 0, 0);
        }
        finally { _gate.Exit(); if (failure is not null) Publish(failure); }
    }
    /// <summary>
    /// Frees registrations for one device generation; nonpositive or unknown generations return
    /// without doing anything. Failures release everything and throw.
    /// </summary>
    public void ReleaseGpuD3D11Device(long deviceGeneration)
    {
        StatusSnapshot? publish = null; Exception? failure = null;
        using (var _ = _gate.EnterScope())
        {
            // Nothing registered for this generation means there is nothing to synchronize or
            // release.
            if (deviceGeneration <= 0 || !_gpuBindings.Keys.Any(key => key.DeviceGeneration == deviceGeneration)) return;
            try
            {
                var failures = new List<Exception>();
                ReleaseD3D11Bindings(failures, deviceGeneration);
                if (failures.Count > 0) throw new AggregateException("D3D11 registrations could not be released.", failures);
                if (_gpuBindings.Count == 0)
                {
                    // With no textures left, cached GPU output is dropped and history cleared so
                    // the next frame starts fresh.
                    _weak?.Reset(); _strong?.Reset(); _lastFrameVersion = 0; InvalidateGpuHistory();
                }
            }
            catch (Exception e)
            {
                var cleanupFailure = ReleaseResources();
                failure = cleanupFailure is null ? e : new AggregateException(e, cleanupFailure);
                publish = SetStatus(CameraEffectStatus.Faulted, failure.Message);
            }
        }
        if (publish is not null) Publish(publish);
        if (failure is not null) throw new InvalidOperationException("Denoising device release failed.", failure);
    }

    /// <summary>
    /// Returns the cached registration for this device, texture and size, or registers a new one.
    /// </summary>
    private MaxineD3D11ImageBinding GetBinding(nint texture, in GpuD3D11CameraFrameEffectRequest request)
    {
        var key = new MaxineD3D11ImageBindingKey(request.DeviceGeneration, texture, request.Width, request.Height);
        if (_gpuBindings.TryGetValue(key, out var existing)) return existing;
        var binding = MaxineD3D11ImageBinding.Acquire(key);
        // Added before Initialize so a registration that fails is still found and released by
        // ReleaseResources.
        _gpuBindings.Add(key, binding);
        binding.BeforeRelease = () => BeforeCleanup("D3D11Registration");
        CheckGpu("D3D11 registration", binding.Initialize(), GpuD3D11CameraFrameEffectDiagnostic.RegistrationFailed);
        // A texture whose registered size or format differs from the request is rejected before
        // any transfer uses it.
        if (binding.Image.Width != (uint)request.Width || binding.Image.Height != (uint)request.Height || binding.Image.PixelFormat != NvCVImagePixelFormat.NVCV_BGRA)
            throw new InvalidOperationException("Registered D3D11 texture does not match requested BGRA geometry.");
        return binding;
    }

    /// <summary>
    /// Synchronizes both streams first so no queued GPU work still uses the textures; with no
    /// generation given, every binding is released.
    /// </summary>
    private void ReleaseD3D11Bindings(List<Exception> failures, long? generation = null)
    {
        if (_gpuBindings.Count == 0) return;
        var before = failures.Count;
        try { _weak?.SynchronizeForCleanup(); } catch (Exception e) { failures.Add(e); }
        try { _strong?.SynchronizeForCleanup(); } catch (Exception e) { failures.Add(e); }
        // If a stream could not be synchronized, bindings are quarantined and kept, which also
        // keeps the sessions alive in ReleaseResources.
        if (failures.Count != before)
        {
            foreach (var binding in _gpuBindings.Values) binding.Quarantine();
            return;
        }
        // ToArray copies the keys so entries can be removed while looping.
        foreach (var key in _gpuBindings.Keys.Where(key => !generation.HasValue || key.DeviceGeneration == generation.Value).ToArray())
        {
            // An entry is removed only after its Dispose succeeded, so failed ones remain for a
            // retry.
            try { _gpuBindings[key].Dispose(); _gpuBindings.Remove(key); }
            catch (Exception e) { failures.Add(e); }
        }
    }

    /// <summary>
    /// Forgets cached GPU output and the active path; the next frame on either path resets both
    /// sessions.
    /// </summary>
    private void InvalidateGpuHistory() { _lastGpuSourceVersion = _lastGpuOutputVersion = 0; _lastInputPath = InputPath.None; }
    /// <summary>
    /// Failure results carry no output version, source version or size.
    /// </summary>
    private static GpuD3D11CameraFrameEffectResult GpuFailure(GpuD3D11CameraFrameEffectDiagnostic diagnostic, string? detail, GpuD3D11CameraFrameEffectStatus status = GpuD3D11CameraFrameEffectStatus.Faulted) => new(status, diagnostic, 0, detail, 0, 0, 0, 0);
    private static void CheckGpu(string call, NvCVStatus status, GpuD3D11CameraFrameEffectDiagnostic diagnostic) { if (status != NvCVStatus.NVCV_SUCCESS) throw new NativeFailure(call, status, diagnostic, null); }
    /// <summary>
    /// Explicit interface members forward to the public methods.
    /// </summary>
    bool ICameraEffectStage.TryProcessFrame(in FrameSurface input, out FrameSurface output) => TryProcessFrame(in input, out output);
    GpuD3D11CameraFrameEffectResult IGpuD3D11CameraFrameEffectStage.ProcessGpuD3D11Frame(in GpuD3D11CameraFrameEffectRequest request) => ProcessGpuD3D11Frame(in request);
}
