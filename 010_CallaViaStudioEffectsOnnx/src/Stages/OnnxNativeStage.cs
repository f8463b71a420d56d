/*
 * Runs person segmentation on CPU camera frames through a native ONNX handle and publishes each
 * produced mask through an event rather than an output surface. InitializeAsync creates the handle
 * on a worker thread. Reconfigure and TryProcessFrame then use that handle under a shared
 * processing lock. DisposeAsync waits for any running initialization before shutting the handle
 * down. Status, configuration and counters are kept in fields read with volatile or interlocked
 * operations, so the properties can be polled from other threads, and each status change is pushed
 * to StatusChanged subscribers.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Onnx.Native;

namespace CallaVia.Studio.Effects.Onnx.Stages;

/// <summary>Cross-platform ONNX Runtime camera-effect stage (MediaPipe Selfie).</summary>
public sealed class OnnxNativeStage : ICameraEffectStage, IAsyncDisposable
{
    private sealed record CameraEffectConfigSnapshot(CameraEffectConfig Value);

    private sealed record StatusSnapshot(CameraEffectStatus Status, string? Detail);

    private readonly string _modelPath;
    private readonly IOnnxNativeApi _native;
    /// <summary>
    /// _lifecycleGate guards starting initialization, _processGate serializes every native call
    /// that uses the handle, and _disposeGate makes concurrent DisposeAsync calls share one
    /// disposal task.
    /// </summary>
    private readonly Lock _lifecycleGate = new();
    private readonly Lock _processGate = new();
    private readonly Lock _disposeGate = new();

    /// <summary>
    /// Completed when an initialization attempt finishes, whatever its outcome; disposal awaits it
    /// so shutdown never races a running Init.
    /// </summary>
    private TaskCompletionSource? _initializationDone;
    private Task? _disposeTask;
    private int _disposeRequested;
    private int _handle;
    private CameraEffectConfigSnapshot _config = new(default(CameraEffectConfig));
    private long _skippedFrames;
    private double _emaLatencyMs;
    private StatusSnapshot _status = new(CameraEffectStatus.Uninitialized, null);
    private int _width;
    private int _height;
    private int _executionProvider;  // OnnxExecutionProvider value read from Init

    public OnnxNativeStage(string modelPath)
        : this(modelPath, PInvokeOnnxNativeApi.Instance)
    {
    }

    internal OnnxNativeStage(string modelPath, IOnnxNativeApi native)
    {
        _modelPath = modelPath ?? throw new ArgumentNullException(nameof(modelPath));
        _native = native;
    }

    public string ProviderName => "ONNX (MediaPipe Selfie)";
    public CameraEffectStatus Status => Volatile.Read(in _status).Status;
    public string? StatusDetail => Volatile.Read(in _status).Detail;
    public double LastLatencyMs => Volatile.Read(in _emaLatencyMs);
    public long SkippedFrameCount => Interlocked.Read(in _skippedFrames);
    public string? ExecutionProvider => (OnnxExecutionProvider)Volatile.Read(in _executionProvider) switch
    {
        OnnxExecutionProvider.Cpu => "CPU",
        OnnxExecutionProvider.DirectMl => "DirectML",
        _ => null,
    };

    public FrameSurfaceCapabilities AcceptedInputs =>
        FrameSurfaceCapabilities.CpuNv12 | FrameSurfaceCapabilities.CpuBgra32;
    public FrameSurfaceCapabilities ProducedOutputs => FrameSurfaceCapabilities.None;

    public event Action<CameraEffectStatus, string?>? StatusChanged;
    public event Action<AiMaskFrame>? LowResMaskAvailable;

    private void SetStatus(CameraEffectStatus status, string? detail = null)
    {
        var next = new StatusSnapshot(status, detail);
        // Record equality compares status and detail by value, so setting the same pair again
        // notifies no one.
        if (Interlocked.Exchange(ref _status, next) == next)
            return;
        if (status == CameraEffectStatus.Failed)
            OnnxManagedLog.Write(detail ?? "ONNX stage failed");
        var observers = StatusChanged;
        if (observers is null)
            return;
        // Each observer is called separately, so one that throws is logged and does not stop the
        // rest.
        foreach (var observer in observers.GetInvocationList().Cast<Action<CameraEffectStatus, string?>>())
        {
            try { observer(status, detail); }
            catch (Exception ex) { OnnxManagedLog.Write($"Status observer failed: {ex}"); }
        }
    }

    public async ValueTask InitializeAsync(int width, int height, CameraEffectConfig config, CancellationToken ct)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);
        TaskCompletionSource initializationDone;
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);
            // After a cancelled initialization the handle is back at zero and no attempt is
            // running, so InitializeAsync may be called again.
            if (_initializationDone is { Task.IsCompleted: false })
                throw new InvalidOperationException("Stage initialization is already running.");
            if (Volatile.Read(in _handle) > 0)
                throw new InvalidOperationException("Stage is already initialized.");
            initializationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _initializationDone = initializationDone;
        }

        try
        {
            _width = width;
            _height = height;
            // The config is stored before Init runs. A Reconfigure arriving during Init sees no
            // handle yet and only replaces this snapshot; the check after Init then applies it.
            Volatile.Write(ref _config, new CameraEffectConfigSnapshot(config));
            SetStatus(CameraEffectStatus.Initializing);
            var (result, diagnostic) = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                var handle = _native.Init(_modelPath, width, height, ToNative(config), out var d);
                return (handle, d);
            }, ct).ConfigureAwait(false);
            if (result > 0)
            {
                Volatile.Write(ref _executionProvider, (int)diagnostic.ExecutionProvider);
                Volatile.Write(ref _handle, result);
                // A cancel or dispose that arrived while Init ran must not leave a live session,
                // so the new handle is shut down at once. On cancellation this rethrows; on
                // dispose it returns quietly and leaves the final status to the disposal path.
                if (ct.IsCancellationRequested || Volatile.Read(in _disposeRequested) != 0)
                {
                    ShutdownHandle();
                    ct.ThrowIfCancellationRequested();
                    return;
                }

                string? reconfigureError = null;
                lock (_processGate)
                {
                    // Example: Init was given config A and a Reconfigure during Init stored B;
                    // here latest is B, which differs from A, so B is pushed to the native
                    // session.
                    var latest = Volatile.Read(in _config).Value;
                    if (latest != config
                        && _native.Reconfigure(result, ToNative(latest), out var reconfigureDiagnostic) < 0)
                    {
                        reconfigureError = Describe(reconfigureDiagnostic);
                    }
                }

                if (reconfigureError is not null)
                {
                    SetStatus(CameraEffectStatus.Failed, reconfigureError);
                    return;
                }
                SetStatus(CameraEffectStatus.Available, Describe(diagnostic));
            }
            else
            {
                SetStatus(CameraEffectStatus.Failed, Describe(diagnostic));
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(CameraEffectStatus.Uninitialized, "cancelled");
            throw;
        }
        catch (ObjectDisposedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetStatus(CameraEffectStatus.Failed, "Init: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            initializationDone.TrySetResult();
        }
    }

    /// <summary>
    /// Before initialization completes this only records the config, since there is no handle yet.
    /// Afterwards the snapshot is replaced only when the native call succeeds, so a failed call
    /// keeps the previous config and moves the stage to Failed.
    /// </summary>
    public void Reconfigure(CameraEffectConfig config)
    {
        string? reconfigureError = null;
        lock (_processGate)
        {
            if (Volatile.Read(in _disposeRequested) != 0 || Status == CameraEffectStatus.Failed)
                return;
            if (Volatile.Read(in _config).Value == config)
                return;
            try
            {
                if (_handle > 0 && _native.Reconfigure(_handle, ToNative(config), out var diagnostic) < 0)
                    reconfigureError = Describe(diagnostic);
                else
                    Volatile.Write(ref _config, new CameraEffectConfigSnapshot(config));
            }
            catch (Exception ex)
            {
                reconfigureError = "Reconfigure: " + ex.GetType().Name + ": " + ex.Message;
            }
        }
        if (reconfigureError is not null)
            SetStatus(CameraEffectStatus.Failed, reconfigureError);
    }

    /// <summary>
    /// Always returns false with an empty output; a successful run delivers its mask only through
    /// LowResMaskAvailable. A frame arriving while another call holds the processing lock is
    /// dropped and counted as skipped instead of waiting.
    /// </summary>
    public bool TryProcessFrame(in FrameSurface input, out FrameSurface output)
    {
        output = FrameSurface.Empty;
        if (!_processGate.TryEnter()) { Interlocked.Increment(ref _skippedFrames); return false; }
        string? processError = null;
        try
        {
            var handle = Volatile.Read(in _handle);
            if (Status != CameraEffectStatus.Available || Volatile.Read(in _disposeRequested) != 0 || handle <= 0)
                return false;
            if (input.MemSpace != CameraFrameMemSpace.Cpu || input.CpuPtr == nint.Zero)
                return false;
            if (input.Format is not (CameraFrameFormat.Nv12 or CameraFrameFormat.Bgra32))
                return false;
            // Frames whose size differs from the initialization size, or that arrive while
            // background removal is not enabled, are ignored without being counted as skipped.
            if (input.Width != _width || input.Height != _height
                || Volatile.Read(in _config).Value.BackgroundRemovalEnabled != true)
                return false;

            var start = Stopwatch.GetTimestamp();
            var rc = _native.Process(
                handle, in input,
                out var outMask, out var outWidth, out var outHeight, out var version);
            // Native return codes: 1 means a mask was produced, -1 means the frame was skipped,
            // other negative values are failures, and anything else is ignored.
            if (rc == 1)
            {
                var ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                var ema = Volatile.Read(in _emaLatencyMs);
                // Exponential moving average giving the newest sample a weight of 0.1, so an
                // average of 10 ms and a 20 ms frame give 10*0.9 + 20*0.1 = 11 ms; the first
                // sample seeds the average directly.
                Volatile.Write(ref _emaLatencyMs, ema == 0 ? ms : ema * 0.9 + ms * 0.1);

                try
                {
                    LowResMaskAvailable?.Invoke(new AiMaskFrame(
                        outMask, outWidth, outHeight, version, input.FrameVersion));
                }
                catch (Exception ex)
                {
                    OnnxManagedLog.Write($"Mask observer failed: {ex}");
                }
            }
            else if (rc == -1)
            {
                Interlocked.Increment(ref _skippedFrames);
            }
            else if (rc < 0)
            {
                // The diagnostic is fetched while still holding the lock; if fetching it also
                // fails, both return codes go into the failure text.
                var diagnosticResult = _native.GetDiagnostic(handle, out var diagnostic);
                processError = diagnosticResult < 0
                    ? $"Process failed ({rc}); GetDiagnostic failed ({diagnosticResult}): {Describe(diagnostic)}"
                    : Describe(diagnostic);
            }
        }
        catch (Exception ex)
        {
            processError = "Process: " + ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            _processGate.Exit();
        }
        if (processError is not null)
            SetStatus(CameraEffectStatus.Failed, processError);
        return false;
    }

    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
        {
            Interlocked.Exchange(ref _disposeRequested, 1);
            // If faulted, start a new attempt instead of repeatedly rethrowing the old one.
            if (_disposeTask is null || _disposeTask.IsFaulted)
                _disposeTask = DisposeCoreAsync();
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        Task initialization;
        lock (_lifecycleGate)
            initialization = _initializationDone?.Task ?? Task.CompletedTask;
        await initialization.ConfigureAwait(false);
        // Shutdown runs on a worker thread because it takes the processing lock and calls into
        // native code.
        await Task.Run(ShutdownHandle).ConfigureAwait(false);
        SetStatus(CameraEffectStatus.Uninitialized);
    }

    private void ShutdownHandle()
    {
        lock (_processGate)
        {
            var handle = Volatile.Read(in _handle);
            // If native shutdown reports failure, the handle stays set and the exception faults
            // the disposal task, which lets a later DisposeAsync retry.
            if (handle > 0 && _native.Shutdown(handle, out var diagnostic) < 0)
                throw new InvalidOperationException(Describe(diagnostic));
            Interlocked.Exchange(ref _handle, 0);
        }
    }

    internal static string Describe(OnnxDiagnostic diagnostic)
    {
        // Produces text such as "<operation>; EP=CPU; HRESULT=0x000000FF", with the HRESULT
        // printed as eight uppercase hex digits; an empty message or a non-truncated diagnostic
        // adds nothing.
        var ep = diagnostic.ExecutionProvider switch
        {
            OnnxExecutionProvider.Cpu => "CPU",
            OnnxExecutionProvider.DirectMl => "DirectML",
            _ => "unknown EP",
        };
        var message = diagnostic.ReadMessage();
        return $"{diagnostic.Operation}; EP={ep}; HRESULT=0x{diagnostic.NativeHResult:X8}"
            + (message.Length == 0 ? "" : "; " + message)
            + (diagnostic.IsTruncated ? "; diagnostic truncated" : "");
    }

    /// <summary>
    /// Background removal maps to 1 only when it equals true; quality is passed as its integer
    /// value and the mask settings are copied unchanged.
    /// </summary>
    private static OnnxConfig ToNative(in CameraEffectConfig c) => new()
    {
        Enabled = c.BackgroundRemovalEnabled == true ? 1 : 0,
        Quality = (int)c.Quality,
        FrameSkipFactor = c.FrameSkipFactor,
        TemporalSmoothing = c.TemporalSmoothing,
        MaskThresholdU8 = c.MaskThresholdU8,
        MaskDilateIters = c.MaskDilateIters,
        MaskBlurRadius = c.MaskBlurRadius,
    };

    bool ICameraEffectStage.TryProcessFrame(in FrameSurface input, out FrameSurface output) =>
        TryProcessFrame(in input, out output);
}
