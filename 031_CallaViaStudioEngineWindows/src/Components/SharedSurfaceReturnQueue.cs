/*
 * Immutable value records that describe one shared-surface return's outcome, attempts and callback
 * failures, plus an aggregate snapshot of return counts, concurrency and latency percentiles.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Elapsed time is held in Stopwatch ticks, while the snapshot reports milliseconds.
/// </summary>
internal readonly record struct SharedSurfaceReturnResult(
    SharedSurfaceReturnStatus Status,
    int Attempts,
    int CallbackFailureCount,
    long ElapsedStopwatchTicks,
    Exception? FirstCallbackFailure)
{
    internal bool IsReturned => Status == SharedSurfaceReturnStatus.Returned;
}

internal readonly record struct SharedSurfaceReturnTelemetrySnapshot(
    long Samples,
    long ReturnedCount,
    long EpochInvalidCount,
    long TerminalAbandonedCount,
    long DeadlineExceededCount,
    long UnexpectedFailureCount,
    long CallbackFailureCount,
    long TotalAttempts,
    int ActiveReturnCount,
    int ActiveReturnHighWatermark,
    double AverageMilliseconds,
    double P50Milliseconds,
    double P95Milliseconds,
    double P99Milliseconds,
    double MaxMilliseconds);
