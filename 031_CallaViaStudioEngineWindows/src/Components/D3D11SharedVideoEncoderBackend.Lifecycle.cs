/*
 * Runs the lifecycle of a shared GPU video encoder: a one-time prepare on the thread pool, a start
 * that launches a dedicated worker thread running EncodeLoop, and a Submit path that admits NV12
 * frames, reserves a slot in the publication queue and publishes them into the surface pool.
 * Encoded packets come back from the NVENC core through OnCorePacketEncoded, which recovers each
 * packet's source generation and converts its codec timestamp into nanoseconds on the capture
 * timeline. Stop and dispose each store a single task under the lifecycle lock and do their
 * blocking work on the thread pool. Stop joins the worker, returns pending surfaces, flushes the
 * encoder and rethrows the first recorded terminal failure. Dispose then releases the queue, the
 * codec core and the surface pool in that order, keeping the first failure and logging the rest.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using FFmpeg.AutoGen;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed unsafe partial class D3D11SharedVideoEncoderBackend : ID3D11SharedVideoEncoderBackend
{
    /// <summary>
    /// Rejects non-integral rates rather than rounding them: 60/1 and 120/2 both return 60, while
    /// 60000/1001 throws. A zero denominator fails at the modulo with a DivideByZeroException.
    /// </summary>
    private static int DivideExactFrameRate(ResolvedVideoEncoderDescriptor descriptor)
    {
        if (descriptor.FrameRateNumerator % descriptor.FrameRateDenominator != 0)
        {
            throw new ArgumentException("The current D3D11 encode core requires an integral frame rate.", nameof(descriptor));
        }

        return descriptor.FrameRateNumerator / descriptor.FrameRateDenominator;
    }
    private readonly D3D11CompositorDevice _device;
    private readonly ResolvedVideoEncoderDescriptor _descriptor;
    private readonly OutputColorPlan _colorPlan;
    private readonly D3D11NvencEncodeCore _core;
    private readonly EncoderFrameAdmissionTracker _admission = new("SharedVideoEncoderSession");
    /// <summary>
    /// Checks each encoded packet's source generation and reports which generation it completes;
    /// StopCore calls EnsureDrained on it after the final flush.
    /// </summary>
    private readonly SharedCodecGenerationLedger _generationLedger = new();
    private readonly FixedLatencyMetrics _encodeWorkMetrics = new();
    private readonly FixedLatencyMetrics _queueLatencyMetrics = new();
    private readonly SharedEncoderCaptureTimeline _captureTimeline = new();
    /// <summary>
    /// Guards the stop and dispose tasks and the started-worker handoff, so concurrent Start, Stop
    /// and Dispose calls see a consistent order.
    /// </summary>
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Holds one delegate instance created in the constructor, so every use passes the same object.
    /// </summary>
    private readonly Func<bool> _isTeardownRequested;
    private SharedD3D11EncodeQueue? _queue;
    private D3D11SharedVideoOutputPool? _surfacePool;
    private Thread? _worker;
    private Task? _stopTask;
    private Task? _disposeTask;
    /// <summary>
    /// Only the first failure is stored, through a compare-exchange in PublishTerminalFailure;
    /// StopCore rethrows it with its original stack.
    /// </summary>
    private ExceptionDispatchInfo? _terminalFailure;
    private SharedSurfaceReturnTelemetrySnapshot _lastSurfaceReturnTelemetrySnapshot;
    private long _codecSubmissions;
    private long _encodeWorkerCompletedItems;
    private long _encodeWorkerAllocatedBytes;
    private int _queueHighWatermark;
    private int _preparedHardwareOwners;
    private int _preparedSurfaceCount;
    /// <summary>
    /// These int fields act as boolean flags so they can be read with Volatile and set with
    /// Interlocked.
    /// </summary>
    private int _prepared;
    private int _started;
    private int _stopRequested;
    private int _terminalPublished;
    private int _gpuDeviceRecoveryRequired;
    private int _flushAfterZeroDelayViolation;
    private int _hasLastSurfaceReturnTelemetrySnapshot;
    /// <summary>
    /// -1 means no keyframe is pending; any other value is the lowest source generation at which
    /// the next keyframe is forced.
    /// </summary>
    private long _minimumKeyframeGeneration = -1;

    internal D3D11SharedVideoEncoderBackend(D3D11CompositorDevice device, ResolvedVideoEncoderDescriptor descriptor)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _descriptor = descriptor;
        _colorPlan = OutputColorPlan.Resolve(descriptor.Hdr10Output);
        _isTeardownRequested = IsTeardownRequested;
        _core = new D3D11NvencEncodeCore(descriptor.LowDelay);
        // Unsubscribed again in DisposeCore before the core is disposed.
        _core.PacketEncoded += OnCorePacketEncoded;
        GpuSink = new D3D11SharedVideoEncoderGpuSink(
            this,
            descriptor.FrameRateNumerator,
            descriptor.FrameRateDenominator);
    }

    public event Action<SharedEncodedVideoPacket>? PacketEncoded;
    public event Action<long>? GenerationCompleted;
    public event Action<Exception>? TerminalFailure;

    public unsafe nint VideoCodecContextAddress => (nint)_core.VideoCodecCtx;
    /// <summary>
    /// Stays zero or negative until the first capture is recorded; OnCorePacketEncoded refuses
    /// packets until it is positive.
    /// </summary>
    public long PresentationEpochTimestampNs => _captureTimeline.FirstTimestampNs;
    public D3D11SharedVideoEncoderGpuSink GpuSink { get; }
    internal long CodecSubmissionCount => Interlocked.Read(ref _codecSubmissions);
    internal int SurfacePoolCount => _surfacePool?.Count ?? 0;

    public D3D11SharedVideoEncoderRuntimeSnapshot GetRuntimeSnapshot()
    {
        // The queue field can be cleared by disposal on another thread, so it is read once and
        // that local is used throughout.
        var publicationQueue = Volatile.Read(ref _queue);
        // Takes the larger of the live queue's watermark and the value saved during disposal, so
        // the peak survives after the queue is gone.
        var highWater = Math.Max(
            publicationQueue?.ReservedOrQueuedFrameHighWatermark ?? 0,
            Volatile.Read(ref _queueHighWatermark));
        var encodeWork = _encodeWorkMetrics.Snapshot();
        var queueLatency = _queueLatencyMetrics.Snapshot();
        // After the queue is disposed, the snapshot taken during disposal is reported; before any
        // snapshot exists, all surface return counters are zero.
        var surfaceReturns = publicationQueue is not null
            ? publicationQueue.GetSurfaceReturnTelemetrySnapshot()
            : Volatile.Read(ref _hasLastSurfaceReturnTelemetrySnapshot) != 0
                ? _lastSurfaceReturnTelemetrySnapshot
                : default;
        var encodeWorkerCompletedItems = Volatile.Read(ref _encodeWorkerCompletedItems);
        var encodeWorkerAllocatedBytes = Volatile.Read(ref _encodeWorkerAllocatedBytes);
        return new D3D11SharedVideoEncoderRuntimeSnapshot(
            Volatile.Read(ref _preparedHardwareOwners) != 0,
            Volatile.Read(ref _preparedHardwareOwners) != 0,
            _core.LifetimeAcceptedFrameCount,
            _core.LifetimeDuplicateFrameCount,
            publicationQueue?.ReservedOrQueuedFrameCount ?? 0,
            highWater,
            _core.VideoPtsCounter,
            Interlocked.Read(ref _codecSubmissions),
            Volatile.Read(ref _preparedSurfaceCount),
            encodeWork.Samples,
            encodeWork.AverageMilliseconds,
            encodeWork.P50Milliseconds,
            encodeWork.P95Milliseconds,
            encodeWork.P99Milliseconds,
            encodeWork.MaxMilliseconds,
            queueLatency.Samples,
            queueLatency.AverageMilliseconds,
            queueLatency.P99Milliseconds,
            queueLatency.MaxMilliseconds,
            surfaceReturns.Samples,
            surfaceReturns.ReturnedCount,
            surfaceReturns.EpochInvalidCount,
            surfaceReturns.TerminalAbandonedCount,
            surfaceReturns.UnexpectedFailureCount,
            surfaceReturns.DeadlineExceededCount,
            surfaceReturns.CallbackFailureCount,
            surfaceReturns.TotalAttempts,
            surfaceReturns.ActiveReturnCount,
            surfaceReturns.ActiveReturnHighWatermark,
            surfaceReturns.P50Milliseconds,
            surfaceReturns.P95Milliseconds,
            surfaceReturns.P99Milliseconds,
            surfaceReturns.MaxMilliseconds,
            encodeWorkerCompletedItems,
            encodeWorkerAllocatedBytes)
        {
            EncoderOwnershipD2DCount = _core.EncoderOwnershipD2DCount,
            EncoderOwnershipD2DBytes = _core.EncoderOwnershipD2DBytes,
        };
    }

    public Task PrepareAsync()
    {
        // The flag is never reset, so a second call throws even if the first preparation failed.
        if (Interlocked.CompareExchange(ref _prepared, 1, 0) != 0)
        {
            throw new InvalidOperationException("Shared encoder backend was prepared more than once.");
        }

        // Failures in PrepareCore surface through the returned task rather than being thrown from
        // this call.
        return Task.Run(PrepareCore);
    }

    /// <summary>
    /// Expects newline-separated key=value pairs and returns at once on an empty string. Blank
    /// lines are dropped, and the split is at the first '=', so "a=b=c" sets key a to "b=c". A line
    /// with no key before '=', such as "=x", or with no '=' at all, throws.
    /// </summary>
    private void ApplyCanonicalOptions(AVCodecContext* context, string canonicalOptions)
    {
        if (canonicalOptions.Length == 0) return;
        foreach (var definition in canonicalOptions.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = definition.IndexOf('=');
            if (separator <= 0) throw new ArgumentException($"Invalid canonical encoder option '{definition}'.", nameof(canonicalOptions));
            var key = definition[..separator];
            var value = definition[(separator + 1)..];
            SetRequiredOption(context, key, value);
        }
    }

    /// <summary>
    /// Returns the FFmpeg status code, where zero means success and a negative value is an error.
    /// </summary>
    internal static int SetNativeOption(AVCodecContext* context, string key, string value)
    {
        if (key == "profile" && context->codec_id == AVCodecID.AV_CODEC_ID_AV1 && value == "main")
        {
            // Main AV1 is profile zero.
            context->profile = 0;
            return 0;
        }

        // maxrate, i_qfactor and b_qfactor are set on the codec context;
        // all other options go to the encoder's private options.
        var objectPointer = key is "maxrate" or "i_qfactor" or "b_qfactor"
            ? (void*)context
            : context->priv_data;
        // A search flag of zero asks av_opt_set to look only at the given object, not its child
        // objects.
        return ffmpeg.av_opt_set(objectPointer, key, value, 0);
    }

    public Task StartAsync()
    {
        // The checks run in a fixed order: disposed, not prepared, stop already requested, then
        // already started.
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
            if (Volatile.Read(ref _prepared) == 0)
            {
                throw new InvalidOperationException("Shared encoder backend is not prepared.");
            }
            if (_stopTask is not null || Volatile.Read(ref _stopRequested) != 0)
            {
                throw new OperationCanceledException("Shared encoder start was cancelled.");
            }
            if (Volatile.Read(ref _started) != 0)
            {
                throw new InvalidOperationException("Shared encoder backend was started more than once.");
            }

            // As a background thread the worker does not keep the process alive; StopCore still
            // joins it.
            var worker = new Thread(EncodeLoop)
            {
                Name = "CallaVia-SharedGpuEncoder",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
            };
            _worker = worker;
            try
            {
                worker.Start();
                // The started flag is set only after Thread.Start succeeds. On failure the worker
                // is cleared so that StopCore never tries to join a thread that was never started.
                Volatile.Write(ref _started, 1);
            }
            catch
            {
                _worker = null;
                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes no lock, so it can be called from any thread, including the failure path. Completing
    /// the queue stops it from accepting further additions.
    /// </summary>
    public void RequestStop()
    {
        Volatile.Write(ref _stopRequested, 1);
        Volatile.Read(ref _queue)?.CompleteAdding();
    }

    public Task StopAsync()
    {
        TaskCompletionSource stopSource;
        lock (_lifecycleLock)
        {
            // Repeated calls share one task, so the stop work runs at most once.
            if (_stopTask is not null) return _stopTask;
            // Asynchronous continuations keep awaiters from running inline on the pool thread that
            // completes the stop.
            stopSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopTask = stopSource.Task;
            RequestStop();
        }

        // StopCore can block for a long time on a thread join and an ownership drain, so it runs
        // on the thread pool, not on the caller's thread.
        _ = Task.Run(() =>
        {
            try
            {
                StopCore();
                stopSource.TrySetResult();
            }
            catch (Exception ex)
            {
                stopSource.TrySetException(ex);
            }
        });

        return stopSource.Task;
    }

    private void StopCore()
    {
        RequestStop();
        // The exchange lets only one caller obtain and join the worker.
        var worker = Interlocked.Exchange(ref _worker, null);
        // After ten seconds a warning is logged and the join continues with no timeout, so stop
        // cannot finish while the worker still holds native resources.
        if (worker is not null && !worker.Join(TimeSpan.FromSeconds(10)))
        {
            DiagnosticsLogger.Warn(
                nameof(D3D11SharedVideoEncoderBackend),
                "Shared encoder worker did not stop within 10 seconds; waiting for terminal native ownership join.");
            worker.Join();
        }

        var queue = Volatile.Read(ref _queue);
        if (queue is not null)
        {
            // Empties items that were queued but not encoded. The device-recovery check that
            // follows decides whether each surface is returned.
            while (queue.TryTake(out var pending))
            {
                // After a GPU device failure, pending surfaces are not
                // returned through D3D11.
                if (Volatile.Read(ref _gpuDeviceRecoveryRequired) == 0)
                {
                    queue.ReturnPublishedSurfaceTracked(
                        pending.ReturnPublishedSurface,
                        pending.IsPublishedSurfaceEpochInvalid,
                        allowTerminalAbandon: true);
                }
            }

            // Blocks until every surface handed out by the queue has been given back or abandoned.
            queue.WaitForOwnershipDrain();
        }

        var terminalFailure = Volatile.Read(ref _terminalFailure);
        var flushAfterZeroDelayViolation = Volatile.Read(ref _flushAfterZeroDelayViolation) != 0;
        // Flushes only when the worker was started and the device is still usable, and either no
        // failure was recorded or the recorded failure followed a zero-delay violation.
        if (Volatile.Read(ref _started) != 0 &&
            Volatile.Read(ref _gpuDeviceRecoveryRequired) == 0 &&
            (terminalFailure is null || flushAfterZeroDelayViolation))
        {
            try
            {
                _core.FlushEncoder();
                _generationLedger.EnsureDrained();
            }
            catch (Exception ex)
            {
                // A flush error with no earlier failure propagates; otherwise it is logged and the
                // earlier failure remains the one rethrown.
                if (terminalFailure is null) throw;
                DiagnosticsLogger.Error(
                    nameof(D3D11SharedVideoEncoderBackend),
                    $"Secondary shared encoder flush failure after {terminalFailure.SourceException.GetType().Name}: {ex}");
            }
        }

        // A recorded terminal failure is rethrown here even when stopping itself succeeded.
        terminalFailure?.Throw();
    }

    private void DisposeCore()
    {
        ExceptionDispatchInfo? cleanupFailure = null;

        try
        {
            // Stop runs first so that the worker has exited before the owners below are released.
            StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            cleanupFailure = ExceptionDispatchInfo.Capture(ex);
        }

        try
        {
            var disposedQueue = Volatile.Read(ref _queue);
            // Saves the queue's watermark before the queue field is cleared, so GetRuntimeSnapshot
            // can still report the peak.
            if (disposedQueue is not null)
                Volatile.Write(ref _queueHighWatermark, Math.Max(Volatile.Read(ref _queueHighWatermark), disposedQueue.ReservedOrQueuedFrameHighWatermark));
            DisposeQueueAndCaptureTelemetry();
        }
        catch (Exception ex)
        {
            RetainFirstFailure(ref cleanupFailure, ex, "queue dispose");
        }

        // Each owner is released in its own try block so one failure does not skip the rest; the
        // first failure is rethrown at the end.
        try
        {
            _core.PacketEncoded -= OnCorePacketEncoded;
            _core.Dispose();
        }
        catch (Exception ex)
        {
            RetainFirstFailure(ref cleanupFailure, ex, "core dispose");
        }

        try
        {
            _surfacePool?.Dispose();
            _surfacePool = null;
        }
        catch (Exception ex)
        {
            RetainFirstFailure(ref cleanupFailure, ex, "surface-pool dispose");
        }

        cleanupFailure?.Throw();
    }

    /// <summary>
    /// Releases owners after a failed preparation. Cleanup errors are only logged, so the caller's
    /// original failure stays the one reported.
    /// </summary>
    private void CleanupPreparedOwners(Exception primaryFailure)
    {
        ArgumentNullException.ThrowIfNull(primaryFailure);

        // Cleanup order: queue, codec core, surface pool.
        // The shared device is not owned here.
        TryCleanupPreparedOwner(DisposeQueueAndCaptureTelemetry, "queue", primaryFailure);
        TryCleanupPreparedOwner(_core.Cleanup, "codec core", primaryFailure);
        TryCleanupPreparedOwner(() =>
        {
            _surfacePool?.Dispose();
            _surfacePool = null;
        }, "surface pool", primaryFailure);
    }

    /// <summary>
    /// Disposes the queue, then stores its final surface return telemetry. The queue field is
    /// cleared in the finally block whether or not either step fails.
    /// </summary>
    private void DisposeQueueAndCaptureTelemetry()
    {
        var queue = Volatile.Read(ref _queue);
        if (queue is null)
        {
            return;
        }

        ExceptionDispatchInfo? queueFailure = null;
        try
        {
            queue.Dispose();
        }
        catch (Exception ex)
        {
            queueFailure = ExceptionDispatchInfo.Capture(ex);
        }

        try
        {
            // The snapshot is written before the flag is set, so a reader that sees the flag at 1
            // also sees the stored snapshot.
            _lastSurfaceReturnTelemetrySnapshot = queue.GetSurfaceReturnTelemetrySnapshot();
            Volatile.Write(ref _hasLastSurfaceReturnTelemetrySnapshot, 1);
        }
        catch (Exception ex)
        {
            // A dispose failure takes precedence; a snapshot failure is thrown only when disposal
            // itself succeeded.
            if (queueFailure is null)
            {
                queueFailure = ExceptionDispatchInfo.Capture(ex);
            }
            else
            {
                DiagnosticsLogger.Error(
                    nameof(D3D11SharedVideoEncoderBackend),
                    "Final shared surface return telemetry snapshot failed while preserving " +
                    $"{queueFailure.SourceException.GetType().Name}: {ex}");
            }
        }
        finally
        {
            Volatile.Write(ref _queue, null);
        }

        queueFailure?.Throw();
    }

    private static void TryCleanupPreparedOwner(Action cleanup, string phase, Exception primaryFailure)
    {
        try
        {
            cleanup();
        }
        catch (Exception cleanupFailure)
        {
            DiagnosticsLogger.Error(
                nameof(D3D11SharedVideoEncoderBackend),
                $"Secondary {phase} cleanup failure after {primaryFailure.GetType().Name}: {cleanupFailure}");
        }
    }

    public long GetOutputAttachmentActivationGeneration() => GpuSink.GetOutputAttachmentActivationGeneration();

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource disposeSource;
        lock (_lifecycleLock)
        {
            // Repeated calls return the same task, so disposal runs at most once.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            disposeSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = disposeSource.Task;
            // Signals stop under the lock so the worker begins winding down before DisposeCore
            // runs.
            RequestStop();
        }

        _ = Task.Run(() =>
        {
            try
            {
                DisposeCore();
                disposeSource.TrySetResult();
            }
            catch (Exception ex)
            {
                disposeSource.TrySetException(ex);
            }
        });

        return new ValueTask(disposeSource.Task);
    }

    public GpuFrameSubmissionResult Submit(Nv12FrameMetadata frame, OutputFrameSpan? presentation = null)
    {
        // On rejection, TryAdmitSurface is relied on to supply a non-null failure result.
        if (!TryAdmitSurface(frame.SurfaceDescriptor, out var admissionFailure))
        {
            return admissionFailure!;
        }

        var publicationQueue = Volatile.Read(ref _queue);
        var surfacePool = Volatile.Read(ref _surfacePool);
        // The queue or pool is missing before preparation and after disposal; either case reports
        // the surface as unavailable, not as an error.
        if (publicationQueue is null || surfacePool is null)
        {
            return GpuFrameSubmissionResult.SurfaceUnavailable();
        }
        // Reserves a queue slot first; the surface is published only after the reservation is
        // accepted.
        var publicationResult = publicationQueue.TryReserve(
            frame.Generation,
            frame.TimestampNs,
            out var reservation,
            presentation,
            frame.CameraTiming);
        if (!publicationResult.IsAccepted)
        {
            return publicationResult;
        }

        return surfacePool.Publish(reservation);
    }

    private void OnCorePacketEncoded(nint packetPointer)
    {
        var packet = (AVPacket*)packetPointer;
        // The opaque pointer holds the source generation plus one, so generation 0 is still
        // non-null: an opaque of 43 means generation 42.
        var opaque = packet->opaque;
        // The packet's opaque pointer carries the source generation plus one.
        if (opaque == null || (nint)opaque <= 0)
        {
            throw new InvalidOperationException("The shared NVENC packet has no propagated source generation.");
        }
        var sourceGeneration = checked((nint)opaque - 1);
        _generationLedger.ValidatePacket(sourceGeneration);
        // Falls back to the decode timestamp when the packet has no presentation timestamp.
        var packetTimestamp = packet->pts != ffmpeg.AV_NOPTS_VALUE ? packet->pts : packet->dts;
        if (packetTimestamp == ffmpeg.AV_NOPTS_VALUE || packet->time_base.num <= 0 || packet->time_base.den <= 0)
        {
            throw new InvalidOperationException("The shared NVENC packet has no valid codec timestamp.");
        }

        var epochNs = _captureTimeline.FirstTimestampNs;
        if (epochNs <= 0)
        {
            throw new InvalidOperationException("The shared NVENC packet arrived before the capture anchor.");
        }
        // Rescales the codec timestamp to nanoseconds and adds the capture epoch: pts 120 in a
        // 1/60 time base gives 2,000,000,000 ns past the epoch. Overflow throws.
        var presentationNs = checked(epochNs + ffmpeg.av_rescale_q(
            packetTimestamp,
            packet->time_base,
            new AVRational { num = 1, den = 1_000_000_000 }));

        // Handlers receive the raw packet pointer along with the keyframe flag, the source
        // generation and the presentation time.
        PacketEncoded?.Invoke(new SharedEncodedVideoPacket(
            packetPointer,
            (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0,
            sourceGeneration,
            presentationNs));
        // CompletePacket returns a negative value when no generation is complete;
        // PublishCompletedGeneration raises the event only for values of zero or more.
        PublishCompletedGeneration(_generationLedger.CompletePacket(sourceGeneration));
    }

    private void PublishCompletedGeneration(long sourceGeneration)
    {
        if (sourceGeneration >= 0)
        {
            GenerationCompleted?.Invoke(sourceGeneration);
        }
    }

    /// <summary>
    /// Passes when the completed generation has reached the submitted one: source 10 with completed
    /// 10 or 11 returns, but completed 9 throws.
    /// </summary>
    internal static void ValidateZeroDelayCompletion(long sourceGeneration, long completedGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceGeneration);
        if (completedGeneration >= sourceGeneration)
        {
            return;
        }

        throw new GpuOutputNativeFailureException(
            "Shared NVENC zero-delay contract",
            $"NVENC accepted generation {sourceGeneration} without publishing " +
            "its packet before avcodec_send_frame returned, despite delay=0, " +
            "rc-lookahead=0 and zerolatency=1.");
    }

    public void RequestKeyframe() => GpuSink.RequestKeyframe();

    /// <summary>
    /// Raises the threshold atomically and never lowers it. With the threshold at 5, a request for
    /// 8 sets it to 8, while a request for 3 leaves it unchanged.
    /// </summary>
    public void RequestKeyframeAtOrAfter(long sourceGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceGeneration);
        var current = Volatile.Read(ref _minimumKeyframeGeneration);
        // When another thread wins the race, the loop retries against the value it observed and
        // stops once that value is already high enough.
        while (sourceGeneration > current)
        {
            var observed = Interlocked.CompareExchange(
                ref _minimumKeyframeGeneration,
                sourceGeneration,
                current);
            if (observed == current)
            {
                return;
            }
            current = observed;
        }
    }

    /// <summary>
    /// Forces a keyframe once the source generation reaches the threshold: with a threshold of 8,
    /// generations 9 and later trigger it.
    /// </summary>
    private void ApplyPendingKeyframe(long sourceGeneration)
    {
        var threshold = Volatile.Read(ref _minimumKeyframeGeneration);
        if (threshold < 0 || sourceGeneration < threshold)
        {
            return;
        }

        _core.RequestKeyframe();
        // Resets to -1 only if the threshold is unchanged, so a higher request that arrived at the
        // same time is kept for a later frame.
        Interlocked.CompareExchange(ref _minimumKeyframeGeneration, -1, threshold);
    }

    /// <summary>
    /// The first failure wins. Later calls still request stop, but the event is raised only once,
    /// carrying the first recorded exception.
    /// </summary>
    private void PublishTerminalFailure(Exception failure)
    {
        var captured = ExceptionDispatchInfo.Capture(failure);
        Interlocked.CompareExchange(ref _terminalFailure, captured, null);
        RequestStop();
        if (Interlocked.CompareExchange(ref _terminalPublished, 1, 0) == 0)
        {
            TerminalFailure?.Invoke(Volatile.Read(ref _terminalFailure)!.SourceException);
        }
    }

    public void ReportNv12PipelineFailure(Nv12PipelineFailure failure)
    {
        // When the pipeline supplies no exception, one is built whose message depends on whether
        // the device became unavailable.
        var exception = failure.Exception ?? new GpuOutputNativeFailureException(
            "Shared NV12 conversion",
            failure.Kind == Nv12PipelineFailureKind.DeviceUnavailable
                ? "The compositor device became unavailable."
                : "The compositor reported a terminal conversion failure.");
        PublishTerminalFailure(exception);
    }

    /// <summary>
    /// Reports teardown once either a stop has been requested or a terminal failure has been
    /// recorded.
    /// </summary>
    private bool IsTeardownRequested()
        => Volatile.Read(ref _stopRequested) != 0 || Volatile.Read(ref _terminalFailure) is not null;

    /// <summary>
    /// Keeps the first failure to be rethrown later and logs any later failure with the phase in
    /// which it happened.
    /// </summary>
    private static void RetainFirstFailure(ref ExceptionDispatchInfo? first, Exception failure, string phase)
    {
        if (first is null)
        {
            first = ExceptionDispatchInfo.Capture(failure);
            return;
        }

        DiagnosticsLogger.Error(
            nameof(D3D11SharedVideoEncoderBackend),
            $"Secondary {phase} failure: {failure}");
    }
}
