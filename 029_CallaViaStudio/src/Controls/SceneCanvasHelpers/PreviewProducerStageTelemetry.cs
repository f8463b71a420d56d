/*
 * Counts attempts of a preview producer stage and keeps separate latency metrics for attempts that
 * succeeded, timed out waiting or failed. Record takes an outcome and an elapsed tick count and
 * routes the tick count to the matching metrics. Snapshot collects the counts and the three
 * latency snapshots into one record. All three metrics are built with the same tick frequency, so
 * their values can be compared directly.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct PreviewProducerStageTelemetrySnapshot(
    long AttemptCount,
    long SucceededCount,
    long WaitTimeoutCount,
    long FailedCount,
    PreviewFixedLatencyMetricsSnapshot SucceededDuration,
    PreviewFixedLatencyMetricsSnapshot WaitTimeoutDuration,
    PreviewFixedLatencyMetricsSnapshot FailedDuration)
{
    /// <summary>
    /// Sums the samples from all three outcomes; for example, 4 succeeded, 1 timeout and 2 failed
    /// samples give 7.
    /// </summary>
    internal long DurationSamples => SucceededDuration.Samples + WaitTimeoutDuration.Samples + FailedDuration.Samples;

    /// <summary>
    /// The largest of the three outcome maxima; for example, 12, 30 and 8 ms give 30.
    /// </summary>
    internal double MaxMilliseconds => Math.Max(
        SucceededDuration.MaxMilliseconds,
        Math.Max(WaitTimeoutDuration.MaxMilliseconds, FailedDuration.MaxMilliseconds));
}

internal sealed class PreviewProducerStageTelemetry
{
    private readonly PreviewFixedLatencyMetrics _succeeded;
    private readonly PreviewFixedLatencyMetrics _waitTimeout;
    private readonly PreviewFixedLatencyMetrics _failed;

    private long _attemptCount;
    private long _succeededCount;
    private long _waitTimeoutCount;
    private long _failedCount;

    internal PreviewProducerStageTelemetry(long? timestampFrequency = null)
    {
        var frequency = timestampFrequency ?? System.Diagnostics.Stopwatch.Frequency;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        _succeeded = new PreviewFixedLatencyMetrics(frequency);
        _waitTimeout = new PreviewFixedLatencyMetrics(frequency);
        _failed = new PreviewFixedLatencyMetrics(frequency);
    }

    internal void Record(PreviewProducerStageOutcome outcome, long elapsedStopwatchTicks)
    {
        // Negative ticks throw before anything is counted. An unknown outcome, by contrast, throws
        // after the attempt count has already been raised, so attempts can exceed the sum of the
        // three outcome counts.
        ArgumentOutOfRangeException.ThrowIfNegative(elapsedStopwatchTicks);
        Interlocked.Increment(ref _attemptCount);
        switch (outcome)
        {
            case PreviewProducerStageOutcome.Succeeded:
                _succeeded.Record(elapsedStopwatchTicks);
                Interlocked.Increment(ref _succeededCount);
                return;
            case PreviewProducerStageOutcome.WaitTimeout:
                _waitTimeout.Record(elapsedStopwatchTicks);
                Interlocked.Increment(ref _waitTimeoutCount);
                return;
            case PreviewProducerStageOutcome.Failed:
                _failed.Record(elapsedStopwatchTicks);
                Interlocked.Increment(ref _failedCount);
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Unknown preview producer-stage outcome.");
        }
    }

    /// <summary>
    /// Each counter and each metrics snapshot is read separately, so values taken while Record runs
    /// on another thread may not agree exactly with each other.
    /// </summary>
    internal PreviewProducerStageTelemetrySnapshot Snapshot()
        => new(
            Interlocked.Read(in _attemptCount),
            Interlocked.Read(in _succeededCount),
            Interlocked.Read(in _waitTimeoutCount),
            Interlocked.Read(in _failedCount),
            _succeeded.Snapshot(),
            _waitTimeout.Snapshot(),
            _failed.Snapshot());
}
