/*
 * Keeps process-wide engine metrics in static fields. Writers report through setters, Report
 * methods and Increment methods, using Volatile or Interlocked on each field. Readers see the
 * latest value of each figure, but no set of figures is read as one atomic whole. Output and audio
 * figures live in registries that hand out snapshots and pages. Recording startups that failed
 * before attaching are kept in a bounded queue under a lock. MetricsDurationHistogram keeps the
 * most recent Stopwatch-tick durations in a ring buffer and summarizes them as percentiles in
 * milliseconds.
 */
using System.Diagnostics;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Process-wide engine figures: renderers and outputs write them, PublishedEngineMetrics and the
/// diagnostics views read them without locks, so each field is read on its own.
/// </summary>
internal static class MetricsExporter
{
    private static int _canvasWidth, _canvasHeight, _canvasFramesPerSecond;
    private static int _activeRecordings, _activeStreams, _sharedRecordings, _sharedStreams;
    private static long _totalVideoFrames, _totalAudioFrames, _droppedFrames, _laggedFrames;
    private static long _nv12MapCount, _nv12MapBytes;
    private static long _nv12Attempted, _nv12Ready, _nv12DeviceUnavailable, _nv12Exception, _nv12SkippedNoDemand, _nv12NotReady;
    /// <summary>
    /// Each OutputSessionKind gets one six-slot counter array, taken in Enum.GetValues order. Slot
    /// 0 counts offered frames, slots 1 to 4 count Accepted, NotReady, Backpressure and
    /// SurfaceUnavailable, and slot 5 counts any other status.
    /// </summary>
    private static readonly long[][] _gpuSubmissions = Enum.GetValues<OutputSessionKind>().Select(_ => new long[6]).ToArray();
    private static readonly OutputRuntimeMetricsRegistry _outputs = new();
    private static readonly AudioDiagnosticsRegistry _audio = new();
    private static readonly Lock _unattachedGate = new();
    /// <summary>
    /// The queue is guarded by _unattachedGate, and it is never allowed to exceed
    /// UnattachedFailureCapacity entries.
    /// </summary>
    private static readonly Queue<RecordingStartupSnapshot> _unattachedFailures = new();
    private const int UnattachedFailureCapacity = 16;

    internal static int CanvasWidth => Volatile.Read(ref _canvasWidth);
    internal static int CanvasHeight => Volatile.Read(ref _canvasHeight);
    internal static int CanvasFramesPerSecond => Volatile.Read(ref _canvasFramesPerSecond);
    internal static int ActiveRecordingOutputs => Volatile.Read(ref _activeRecordings);
    internal static int ActiveStreamingOutputs => Volatile.Read(ref _activeStreams);
    internal static int SharedSurfaceRecordingOutputs => Volatile.Read(ref _sharedRecordings);
    internal static int SharedSurfaceStreamingOutputs => Volatile.Read(ref _sharedStreams);

    /// <summary>
    /// Atomic setters let a writer replace a running total outright, while TotalAudioFrames can
    /// only grow through IncrementTotalAudioFrames.
    /// </summary>
    internal static long TotalVideoFrames { get => Interlocked.Read(ref _totalVideoFrames); set => Interlocked.Exchange(ref _totalVideoFrames, value); }
    internal static long TotalAudioFrames => Interlocked.Read(ref _totalAudioFrames);
    internal static long DroppedFrames { get => Interlocked.Read(ref _droppedFrames); set => Interlocked.Exchange(ref _droppedFrames, value); }
    internal static long LaggedFrames { get => Interlocked.Read(ref _laggedFrames); set => Interlocked.Exchange(ref _laggedFrames, value); }
    /// <summary>
    /// These timing values and the queue depth are plain properties with no Volatile or Interlocked
    /// access. The last write wins.
    /// </summary>
    internal static double LastCompositeMs { get; set; }
    internal static double LastDrawMs { get; set; }
    internal static double LastReadbackMs { get; set; }
    internal static double LastEncodeMs { get; set; }
    internal static int EncoderQueueDepth { get; set; }
    internal static long Nv12CpuReadbackMapCount => Interlocked.Read(ref _nv12MapCount);
    internal static long Nv12CpuReadbackBytes => Interlocked.Read(ref _nv12MapBytes);

    internal static MetricsDurationHistogram ProgramRender { get; } = new();
    internal static MetricsDurationHistogram ProjectionNativeRender { get; } = new();
    internal static MetricsDurationHistogram GpuOutputCompletionWait { get; } = new();
    internal static MetricsDurationHistogram GpuInputCompletionWait { get; } = new();
    internal static MetricsDurationHistogram GpuDisplayCompletionWait { get; } = new();
    internal static MetricsDurationHistogram GpuReadbackCopy { get; } = new();
    internal static MetricsDurationHistogram GpuReadbackMap { get; } = new();
    internal static MetricsDurationHistogram GpuReadbackCpuCopy { get; } = new();
    internal static MetricsDurationHistogram GpuReadbackUnmap { get; } = new();

    internal static AudioDiagnosticsRegistry AudioDiagnostics => _audio;

    internal static void SetRenderConfiguration(int width, int height, int framesPerSecond)
    {
        Volatile.Write(ref _canvasWidth, width);
        Volatile.Write(ref _canvasHeight, height);
        Volatile.Write(ref _canvasFramesPerSecond, framesPerSecond);
    }

    /// <summary>
    /// The counts replace the previous ones instead of adjusting them, so the caller passes full
    /// current totals.
    /// </summary>
    internal static void SetActiveOutputs(int recordings, int streams, int sharedSurfaceRecordings, int sharedSurfaceStreams)
    {
        Volatile.Write(ref _activeRecordings, recordings);
        Volatile.Write(ref _activeStreams, streams);
        Volatile.Write(ref _sharedRecordings, sharedSurfaceRecordings);
        Volatile.Write(ref _sharedStreams, sharedSurfaceStreams);
    }

    internal static void IncrementTotalAudioFrames() => Interlocked.Increment(ref _totalAudioFrames);

    /// <summary>
    /// One call counts one map and adds its size. Two maps of 3,110,400 bytes leave a count of 2
    /// and a byte total of 6,220,800.
    /// </summary>
    internal static void ReportNv12CpuReadbackMap(long bytes)
    {
        Interlocked.Increment(ref _nv12MapCount);
        Interlocked.Add(ref _nv12MapBytes, bytes);
    }

    internal static void ReportNv12Conversion(Nv12ConversionOutcome outcome)
    {
        // Attempted is incremented for every outcome, so once no calls are in flight it equals
        // Ready + DeviceUnavailable + Exception + NotReady. Any unlisted outcome is counted as
        // NotReady.
        Interlocked.Increment(ref _nv12Attempted);
        switch (outcome)
        {
            case Nv12ConversionOutcome.Ready: Interlocked.Increment(ref _nv12Ready); break;
            case Nv12ConversionOutcome.DeviceUnavailable: Interlocked.Increment(ref _nv12DeviceUnavailable); break;
            case Nv12ConversionOutcome.Exception: Interlocked.Increment(ref _nv12Exception); break;
            default: Interlocked.Increment(ref _nv12NotReady); break;
        }
    }

    /// <summary>
    /// Skips are counted apart from attempts and never raise the attempted total.
    /// </summary>
    internal static void ReportNv12ConversionSkippedNoDemand() => Interlocked.Increment(ref _nv12SkippedNoDemand);

    internal static Nv12ConversionMetrics GetNv12ConversionMetrics() => new(
        Interlocked.Read(ref _nv12Attempted), Interlocked.Read(ref _nv12Ready),
        Interlocked.Read(ref _nv12DeviceUnavailable), Interlocked.Read(ref _nv12Exception),
        Interlocked.Read(ref _nv12SkippedNoDemand), Interlocked.Read(ref _nv12NotReady));

    /// <summary>Counts one offered frame and its result for the output kind.</summary>
    internal static void ReportGpuFrameSubmission(OutputSessionKind kind, GpuFrameSubmissionStatus status)
    {
        // The kind's position in a fresh Enum.GetValues array matches the order used to build
        // _gpuSubmissions. A value that is not defined gets index -1, and indexing then throws
        // IndexOutOfRangeException.
        var counters = _gpuSubmissions[Array.IndexOf(Enum.GetValues<OutputSessionKind>(), kind)];
        // Every offered frame increments slot 0 and exactly one of slots 1 to 5, so slot 0 settles
        // at their sum.
        Interlocked.Increment(ref counters[0]);
        Interlocked.Increment(ref counters[status switch
        {
            GpuFrameSubmissionStatus.Accepted => 1,
            GpuFrameSubmissionStatus.NotReady => 2,
            GpuFrameSubmissionStatus.Backpressure => 3,
            GpuFrameSubmissionStatus.SurfaceUnavailable => 4,
            _ => 5
        }]);
    }

    internal static GpuOutputSubmissionMetrics GetGpuOutputSubmissionMetrics(OutputSessionKind kind)
    {
        var c = _gpuSubmissions[Array.IndexOf(Enum.GetValues<OutputSessionKind>(), kind)];
        // The six slots are read one by one, so counts taken during submissions may differ by
        // frames still in flight.
        return new(Interlocked.Read(ref c[0]), Interlocked.Read(ref c[1]), Interlocked.Read(ref c[2]),
            Interlocked.Read(ref c[3]), Interlocked.Read(ref c[4]), Interlocked.Read(ref c[5]));
    }

    internal static OutputRuntimeMetricsSession RegisterOutputRuntimeMetrics(
        int outputId, OutputSessionKind kind, RecordingStartupMetrics? recordingStartup = null)
    {
        // A null startup skips marking. The registry receives the startup metrics only after they
        // are marked attached.
        recordingStartup?.MarkAttached();
        return _outputs.Register(outputId, kind, recordingStartup: recordingStartup);
    }

    internal static OutputRuntimeMetricsRegistrySnapshot GetOutputRuntimeMetrics() => _outputs.Snapshot();

    internal static OutputRuntimePublishedPage GetPublishedOutputPage(
        int offset, int limit, long? expectedRevision, CancellationToken cancellationToken) =>
        _outputs.TryCapturePublishedPage(offset, limit, expectedRevision, cancellationToken);

    internal static AudioDiagnosticsPublishedPage GetPublishedAudioPage(
        int offset, int limit, long? expectedRevision, CancellationToken cancellationToken) =>
        _audio.TryCapturePublishedPage(offset, limit, expectedRevision, cancellationToken);

    internal static IReadOnlyList<AudioDiagnosticsSnapshot> GetAudioDiagnosticsSnapshots(bool includeHistory) =>
        _audio.CaptureSnapshots(includeHistory);

    /// <summary>
    /// Keeps the startup timings of a recording that failed before any output session took it,
    /// the newest <see cref="UnattachedFailureCapacity"/> of them.
    /// </summary>
    internal static void RetainUnattachedRecordingFailure(RecordingStartupMetrics? startup)
    {
        // Nothing is kept when startup is null or TryRetainUnattachedFailure yields no snapshot.
        if (startup?.TryRetainUnattachedFailure(MonotonicClock.NowNs) is not { } snapshot) return;
        using var _ = _unattachedGate.EnterScope();
        // At capacity, the oldest entry is evicted before adding, so the 17th failure drops the
        // first one.
        if (_unattachedFailures.Count == UnattachedFailureCapacity) _unattachedFailures.Dequeue();
        _unattachedFailures.Enqueue(snapshot);
    }

    internal static RecordingStartupSnapshot[] GetUnattachedRecordingFailures()
    {
        using var _ = _unattachedGate.EnterScope();
        // Returns a copy, oldest first, so callers can use it after the lock is released.
        return _unattachedFailures.ToArray();
    }
}

/// <summary>
/// Stopwatch-tick durations over the most recent samples; Summarize reports them in milliseconds.
/// </summary>
internal sealed class MetricsDurationHistogram
{
    private const int Capacity = 1024;
    private readonly Lock _gate = new();
    private readonly long[] _samples = new long[Capacity];
    /// <summary>
    /// _recorded counts every sample ever taken. Its remainder by Capacity is the next slot to
    /// overwrite.
    /// </summary>
    private long _recorded;

    /// <summary>Records the time from <paramref name="startTimestamp"/> (a Stopwatch timestamp) to now.</summary>
    public void RecordSince(long startTimestamp)
    {
        var elapsed = Stopwatch.GetTimestamp() - startTimestamp;
        // A start timestamp later than now would give a negative duration, so that sample is
        // discarded.
        if (elapsed < 0) return;
        using var _ = _gate.EnterScope();
        // Once 1024 samples exist, older ones are overwritten. The 1500th sample, taken with
        // _recorded = 1499, lands in slot 475.
        _samples[_recorded % Capacity] = elapsed;
        _recorded++;
    }

    public DurationSummary Summarize()
    {
        long[] window;
        // Before the buffer wraps, only the filled prefix is copied. After it wraps, all 1024
        // slots hold the newest samples in ring order, which the sort makes irrelevant.
        using (_gate.EnterScope()) window = _samples[..(int)Math.Min(_recorded, Capacity)];
        // With no samples, the default summary is returned, with every figure zero.
        if (window.Length == 0) return default;
        Array.Sort(window);
        // Ticks are converted with the platform's Stopwatch.Frequency. At 10,000,000 ticks per
        // second, 25,000 ticks is 2.5 ms.
        double ToMs(double ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        // Uses the nearest-rank method. With 1024 samples, p50 reads index ceil(512) - 1 = 511 and
        // p99 reads ceil(1013.76) - 1 = 1013. With a single sample, both read index 0.
        long At(double quantile) => window[(int)Math.Ceiling(quantile * window.Length) - 1];
        return new DurationSummary(window.Length, ToMs(At(0.50)), ToMs(At(0.99)), ToMs(window[^1]), ToMs(window.Average()));
    }
}
