/*
 * Tracks imported-image dispose operations for the preview: how many are started, completed and in
 * flight, the in-flight peak, how long each took, and which owners are held in terminal
 * quarantine. Begin hands out an operation token, and Complete and RetainTerminalQuarantine each
 * act on a token at most once. Counters are updated with Interlocked operations rather than a
 * lock, so the class can be called from several threads at once. The quarantine list and its byte
 * total are the only state kept under a lock. Snapshot reads everything into one immutable record
 * for reporting.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct PreviewImportedImageDisposeTelemetrySnapshot(
    long StartedCount,
    long CompletedCount,
    long SucceededCount,
    long FaultedCount,
    long CanceledCount,
    int ActiveDisposeCount,
    int ActiveDisposeHighWatermark,
    int TerminalQuarantineCount,
    long TerminalQuarantineBytes,
    long DurationSamples,
    double AverageMilliseconds,
    double P50Milliseconds,
    double P95Milliseconds,
    double P99Milliseconds,
    double MaxMilliseconds);

/// <summary>
/// Per-operation token; its two 0/1 flags let completion and quarantine each succeed once even if
/// several threads race on the same token.
/// </summary>
internal sealed class PreviewImportedImageDisposeOperation
{
    private int _completed;
    private int _terminalQuarantineRetained;

    internal PreviewImportedImageDisposeOperation(long startedTimestamp)
        => StartedTimestamp = startedTimestamp;

    internal long StartedTimestamp { get; }

    /// <summary>
    /// Exchange returns the old flag, so only the first caller sees 0 and gets true; later calls
    /// get false.
    /// </summary>
    internal bool TryComplete()
        => Interlocked.Exchange(ref _completed, 1) == 0;

    internal bool TryRetainTerminalQuarantine()
        => Interlocked.Exchange(ref _terminalQuarantineRetained, 1) == 0;
}

internal sealed class PreviewImportedImageDisposeTelemetry
{
    private readonly long _timestampFrequency;
    private readonly PreviewFixedLatencyMetrics _duration;
    private long _startedCount;
    private long _completedCount;
    private long _succeededCount;
    private long _faultedCount;
    private long _canceledCount;
    private int _activeDisposeCount;
    private int _activeDisposeHighWatermark;
    private readonly Lock _quarantineLock = new();
    private readonly List<object> _terminalQuarantines = [];
    private long _terminalQuarantineBytes;

    internal PreviewImportedImageDisposeTelemetry(long? timestampFrequency = null)
    {
        _timestampFrequency = timestampFrequency ?? System.Diagnostics.Stopwatch.Frequency;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_timestampFrequency);
        _duration = new PreviewFixedLatencyMetrics(_timestampFrequency);
    }

    internal PreviewImportedImageDisposeOperation Begin(long startedTimestamp)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startedTimestamp);
        var operation = new PreviewImportedImageDisposeOperation(startedTimestamp);
        // The in-flight count is raised before the started count, so a concurrent Snapshot can
        // briefly see one more active dispose than started minus completed.
        var active = Interlocked.Increment(ref _activeDisposeCount);
        ObserveHighWatermark(active);
        Interlocked.Increment(ref _startedCount);
        return operation;
    }

    internal bool Complete(
        PreviewImportedImageDisposeOperation operation,
        PreviewImportedImageDisposeCompletion completion,
        long completedTimestamp)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Arguments are validated before TryComplete, so a bad completion value or timestamp
        // throws without using up the token's single completion.
        if (completion is not (PreviewImportedImageDisposeCompletion.Succeeded
            or PreviewImportedImageDisposeCompletion.Faulted
            or PreviewImportedImageDisposeCompletion.Canceled))
        {
            throw new ArgumentOutOfRangeException(nameof(completion), completion, "Unknown imported-image dispose completion.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(completedTimestamp);
        // A second Complete on the same token returns false and leaves every counter and the
        // latency metrics untouched.
        if (!operation.TryComplete()) return false;

        // A completion timestamp earlier than the start is clamped to zero; for example, started
        // 1000 and completed 900 records 0 rather than -100.
        var elapsed = Math.Max(0L, completedTimestamp - operation.StartedTimestamp);
        var active = Interlocked.Decrement(ref _activeDisposeCount);
        // Going below zero means more completions than Begin calls; the decrement is undone so the
        // count stays at zero, and the caller gets an exception.
        if (active < 0)
        {
            Interlocked.Increment(ref _activeDisposeCount);
            throw new InvalidOperationException("Preview imported-image active dispose count underflow.");
        }
        _duration.Record(elapsed);
        Interlocked.Increment(ref _completedCount);
        switch (completion)
        {
            case PreviewImportedImageDisposeCompletion.Succeeded:
                Interlocked.Increment(ref _succeededCount);
                break;
            case PreviewImportedImageDisposeCompletion.Faulted:
                Interlocked.Increment(ref _faultedCount);
                break;
            case PreviewImportedImageDisposeCompletion.Canceled:
                Interlocked.Increment(ref _canceledCount);
                break;
        }
        return true;
    }

    internal PreviewImportedImageDisposeTelemetrySnapshot Snapshot()
    {
        // Each field is read on its own with no common lock, so the snapshot is not one atomic
        // moment; counts taken while operations are in flight may differ slightly from one
        // another.
        var latency = _duration.Snapshot();
        var (quarantineCount, quarantineBytes) = GetTerminalQuarantineSnapshot();
        return new PreviewImportedImageDisposeTelemetrySnapshot(
            Interlocked.Read(in _startedCount),
            Interlocked.Read(in _completedCount),
            Interlocked.Read(in _succeededCount),
            Interlocked.Read(in _faultedCount),
            Interlocked.Read(in _canceledCount),
            Volatile.Read(in _activeDisposeCount),
            Volatile.Read(in _activeDisposeHighWatermark),
            quarantineCount,
            quarantineBytes,
            latency.Samples,
            latency.AverageMilliseconds,
            latency.P50Milliseconds,
            latency.P95Milliseconds,
            latency.P99Milliseconds,
            latency.MaxMilliseconds);
    }

    internal bool RetainTerminalQuarantine(
        PreviewImportedImageDisposeOperation operation,
        object owner,
        long retainedBytes)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retainedBytes);
        // A token can add to the quarantine only once, so a repeated call neither adds the owner
        // again nor counts its bytes twice.
        if (!operation.TryRetainTerminalQuarantine()) return false;
        using (_quarantineLock.EnterScope())
        {
            _terminalQuarantines.Add(owner);
            // The byte total saturates instead of wrapping: if it is already within 10 of
            // long.MaxValue and 20 bytes are added, it stays at long.MaxValue.
            _terminalQuarantineBytes = _terminalQuarantineBytes > long.MaxValue - retainedBytes
                ? long.MaxValue
                : _terminalQuarantineBytes + retainedBytes;
        }
        return true;
    }

    private (int Count, long Bytes) GetTerminalQuarantineSnapshot()
    {
        using (_quarantineLock.EnterScope())
            return (_terminalQuarantines.Count, _terminalQuarantineBytes);
    }

    private void ObserveHighWatermark(int current)
    {
        // Compare-and-swap loop that only ever raises the peak. If current is 5 and observed is 3,
        // the swap stores 5; if another thread has meanwhile stored 6, previous is 6 and the loop
        // ends because 5 is not greater.
        var observed = Volatile.Read(in _activeDisposeHighWatermark);
        while (current > observed)
        {
            var previous = Interlocked.CompareExchange(ref _activeDisposeHighWatermark, current, observed);
            if (previous == observed) return;
            observed = previous;
        }
    }
}
