/*
 * Tracks in-flight and finished shared-surface returns, with duration statistics, status counts
 * and a high watermark of concurrent returns. Begin claims a free slot in a fixed array of
 * operation words and hands back a (slot, generation) token. Complete must be called exactly once
 * with that token; it validates the result, records it and frees the slot. Begin and Complete both
 * raise a writer count and bump a version around their updates, so Snapshot can retry until it
 * reads all counters with no writer active and no version change.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Token returned by Begin; a default value has generation 0, which Complete always rejects.
/// </summary>
internal readonly record struct SharedSurfaceReturnTelemetryOperation(int Slot, long Generation);

/// <summary>
/// Singleton timing source: timestamps come from Stopwatch ticks, and each backoff blocks the
/// calling thread for 10 ms.
/// </summary>
internal sealed class SystemSharedSurfaceReturnTiming : ISharedSurfaceReturnTiming
{
    internal static SystemSharedSurfaceReturnTiming Instance { get; } = new();

    private SystemSharedSurfaceReturnTiming()
    {
    }

    public long GetTimestamp() => Stopwatch.GetTimestamp();

    public void Backoff() => Thread.Sleep(TimeSpan.FromMilliseconds(10));
}

internal sealed class SharedSurfaceReturnTelemetry
{
    /// <summary>
    /// Duration samples go into fixed buckets 1000 microseconds (1 ms) wide.
    /// </summary>
    private const int DurationBucketWidthMicroseconds = 1000;
    private const int DurationBucketCount = 5002;
    private const int OperationStateFree = 0;
    private const int OperationStateInitializing = 1;
    private const int OperationStateActive = 2;
    private const int OperationStateClaimed = 3;
    /// <summary>
    /// Each operation word keeps the state in its low 2 bits and the generation above them;
    /// generation 5 in Active state is (5 &lt;&lt; 2) | 2 = 22.
    /// </summary>
    private const int OperationStateBits = 2;
    private const long OperationStateMask = 3;
    /// <summary>
    /// The largest generation that still fits once shifted left by the state bits; Begin wraps past
    /// it back to 1, never to 0.
    /// </summary>
    private const long MaximumOperationGeneration = long.MaxValue >> OperationStateBits;

    private readonly FixedLatencyMetrics _duration = new(DurationBucketWidthMicroseconds, DurationBucketCount);
    /// <summary>
    /// One word per concurrent return; its length is the capacity that Begin can hand out before it
    /// throws.
    /// </summary>
    private readonly long[] _operationWords;
    /// <summary>
    /// Optional hooks run at fixed points inside Begin, Complete and Snapshot retries.
    /// </summary>
    private readonly Action? _operationInitializing;
    private readonly Action? _completionStarted;
    private readonly Action? _snapshotRetrying;
    private long _returnedCount;
    private long _epochInvalidCount;
    private long _terminalAbandonedCount;
    private long _deadlineExceededCount;
    private long _unexpectedFailureCount;
    private long _callbackFailureCount;
    private long _totalAttempts;
    private int _activeReturnCount;
    private int _activeReturnHighWatermark;
    /// <summary>
    /// Non-zero while any Begin or Complete is updating shared counters; Snapshot retries while
    /// this is set.
    /// </summary>
    private int _completionWriters;
    /// <summary>
    /// Bumped by each successful Begin and Complete, so Snapshot can detect an update that happened
    /// between its two checks.
    /// </summary>
    private long _completionVersion;

    internal SharedSurfaceReturnTelemetry(
        int maxConcurrentReturns = 1,
        Action? operationInitializing = null,
        Action? completionStarted = null,
        Action? snapshotRetrying = null)
    {
        // Zero or negative capacity throws before any slot array is allocated.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxConcurrentReturns);
        _operationWords = new long[maxConcurrentReturns];
        _operationInitializing = operationInitializing;
        _completionStarted = completionStarted;
        _snapshotRetrying = snapshotRetrying;
    }

    internal SharedSurfaceReturnTelemetryOperation Begin()
    {
        // Keep completion publication seqlock-visible from ownership transfer onward.
        Interlocked.Increment(ref _completionWriters);
        try
        {
            // Linear scan; a failed compare-exchange means another thread took this slot, so the
            // scan moves on to the next one.
            for (var slot = 0; slot < _operationWords.Length; slot++)
            {
                var observed = Volatile.Read(ref _operationWords[slot]);
                if ((observed & OperationStateMask) != OperationStateFree) continue;
                var previousGeneration = observed >> OperationStateBits;
                // Each reuse of a slot gets a new generation, so a token from an earlier use of
                // the same slot no longer matches.
                var generation = previousGeneration == MaximumOperationGeneration ? 1 : previousGeneration + 1;
                var initializingWord = CreateOperationWord(generation, OperationStateInitializing);
                if (Interlocked.CompareExchange(ref _operationWords[slot], initializingWord, observed) != observed)
                    continue;
                try
                {
                    _operationInitializing?.Invoke();
                }
                catch
                {
                    // If the hook throws, the slot goes back to Free but keeps the new generation,
                    // so the next Begin on it advances again.
                    Volatile.Write(ref _operationWords[slot], CreateOperationWord(generation, OperationStateFree));
                    throw;
                }

                var active = Interlocked.Increment(ref _activeReturnCount);
                ObserveHighWatermark(active);
                Interlocked.Increment(ref _completionVersion);
                // Active is published only after the counters are updated, so Complete cannot
                // claim a half-initialised slot.
                Volatile.Write(ref _operationWords[slot], CreateOperationWord(generation, OperationStateActive));
                return new SharedSurfaceReturnTelemetryOperation(slot, generation);
            }

            // Reached only when every slot was busy or lost a race during this scan.
            throw new InvalidOperationException("Shared surface return telemetry operation capacity was exhausted.");
        }
        finally
        {
            Interlocked.Decrement(ref _completionWriters);
        }
    }

    internal void Complete(ref SharedSurfaceReturnTelemetryOperation operation, SharedSurfaceReturnResult result)
    {
        // Validation runs before any claim, so a bad result leaves the operation Active and still
        // completable.
        ValidateResult(result);
        Interlocked.Increment(ref _completionWriters);
        // Moving the slot from Active to Claimed with compare-exchange lets only one Complete per
        // token succeed; stale, default or already completed tokens fail here.
        if (!TryClaimOperation(operation))
        {
            Interlocked.Decrement(ref _completionWriters);
            throw new InvalidOperationException(
                "Shared surface return telemetry operation was already completed or is stale.");
        }

        // On underflow the decrement is undone and the slot is restored to Active, leaving state
        // as before the call.
        if (Interlocked.Decrement(ref _activeReturnCount) < 0)
        {
            Interlocked.Increment(ref _activeReturnCount);
            Volatile.Write(ref _operationWords[operation.Slot],
                CreateOperationWord(operation.Generation, OperationStateActive));
            Interlocked.Decrement(ref _completionWriters);
            throw new InvalidOperationException("Shared surface return telemetry active count underflow.");
        }

        try
        {
            try
            {
                _completionStarted?.Invoke();
            }
            catch
            {
                // A throwing hook likewise restores the count and the Active state, so the caller
                // can call Complete again with the same token.
                Interlocked.Increment(ref _activeReturnCount);
                Volatile.Write(ref _operationWords[operation.Slot],
                    CreateOperationWord(operation.Generation, OperationStateActive));
                throw;
            }

            _duration.Record(result.ElapsedStopwatchTicks);
            Interlocked.Add(ref _totalAttempts, result.Attempts);
            Interlocked.Add(ref _callbackFailureCount, result.CallbackFailureCount);

            switch (result.Status)
            {
                case SharedSurfaceReturnStatus.Returned:
                    Interlocked.Increment(ref _returnedCount);
                    break;
                case SharedSurfaceReturnStatus.EpochInvalid:
                    Interlocked.Increment(ref _epochInvalidCount);
                    break;
                case SharedSurfaceReturnStatus.TerminalAbandoned:
                    Interlocked.Increment(ref _terminalAbandonedCount);
                    break;
                case SharedSurfaceReturnStatus.DeadlineExceeded:
                    Interlocked.Increment(ref _deadlineExceededCount);
                    break;
                case SharedSurfaceReturnStatus.UnexpectedFailure:
                    Interlocked.Increment(ref _unexpectedFailureCount);
                    break;
            }
            // The version is bumped before the slot is freed, so a Snapshot that overlaps this
            // update sees a change and retries.
            Interlocked.Increment(ref _completionVersion);
            Volatile.Write(ref _operationWords[operation.Slot],
                CreateOperationWord(operation.Generation, OperationStateFree));
            // Clearing the caller's token makes a second Complete with it fail the claim, because
            // generation 0 is rejected.
            operation = default;
        }
        finally
        {
            Interlocked.Decrement(ref _completionWriters);
        }
    }

    internal SharedSurfaceReturnTelemetrySnapshot Snapshot()
    {
        // Seqlock-style read: it reads the version, requires no writers, reads everything, then
        // requires still no writers and an unchanged version.
        var spinner = new SpinWait();
        while (true)
        {
            var versionBefore = Volatile.Read(ref _completionVersion);
            if (Volatile.Read(ref _completionWriters) != 0)
            {
                _snapshotRetrying?.Invoke();
                spinner.SpinOnce();
                continue;
            }

            var duration = _duration.Snapshot();
            var returned = Interlocked.Read(ref _returnedCount);
            var epochInvalid = Interlocked.Read(ref _epochInvalidCount);
            var terminalAbandoned = Interlocked.Read(ref _terminalAbandonedCount);
            var deadlineExceeded = Interlocked.Read(ref _deadlineExceededCount);
            var unexpectedFailure = Interlocked.Read(ref _unexpectedFailureCount);
            var callbackFailures = Interlocked.Read(ref _callbackFailureCount);
            var attempts = Interlocked.Read(ref _totalAttempts);
            var active = Volatile.Read(ref _activeReturnCount);
            var highWatermark = Volatile.Read(ref _activeReturnHighWatermark);
            // A writer that started or finished during the reads makes the counters possibly
            // mixed, so the whole read is retried.
            if (Volatile.Read(ref _completionWriters) != 0 || versionBefore != Volatile.Read(ref _completionVersion))
            {
                _snapshotRetrying?.Invoke();
                spinner.SpinOnce();
                continue;
            }
            return new SharedSurfaceReturnTelemetrySnapshot(
                duration.Samples,
                returned,
                epochInvalid,
                terminalAbandoned,
                deadlineExceeded,
                unexpectedFailure,
                callbackFailures,
                attempts,
                active,
                highWatermark,
                duration.AverageMilliseconds,
                duration.P50Milliseconds,
                duration.P95Milliseconds,
                duration.P99Milliseconds,
                duration.MaxMilliseconds);
        }
    }

    private bool TryClaimOperation(SharedSurfaceReturnTelemetryOperation operation)
    {
        // The unsigned cast turns a negative slot into a large value, so one comparison rejects
        // both negative and too-large slots.
        if ((uint)operation.Slot >= (uint)_operationWords.Length || operation.Generation == 0) return false;
        var active = CreateOperationWord(operation.Generation, OperationStateActive);
        var claimed = CreateOperationWord(operation.Generation, OperationStateClaimed);
        return Interlocked.CompareExchange(ref _operationWords[operation.Slot], claimed, active) == active;
    }

    private static long CreateOperationWord(long generation, int state)
        => (generation << OperationStateBits) | (uint)state;

    private static void ValidateResult(SharedSurfaceReturnResult result)
    {
        if (result.Status is not (SharedSurfaceReturnStatus.Returned or
            SharedSurfaceReturnStatus.EpochInvalid or SharedSurfaceReturnStatus.TerminalAbandoned or
            SharedSurfaceReturnStatus.DeadlineExceeded or SharedSurfaceReturnStatus.UnexpectedFailure))
        {
            throw new ArgumentOutOfRangeException(nameof(result), result.Status, "Unknown shared-surface return status.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(result.Attempts);
        ArgumentOutOfRangeException.ThrowIfNegative(result.CallbackFailureCount);
        ArgumentOutOfRangeException.ThrowIfNegative(result.ElapsedStopwatchTicks);
        // Rejects elapsed tick counts whose product with 1,000,000 would overflow long; the
        // OverflowException is thrown before the operation is claimed.
        _ = checked(result.ElapsedStopwatchTicks * 1_000_000L);
    }

    private void ObserveHighWatermark(int current)
    {
        var observed = Volatile.Read(ref _activeReturnHighWatermark);
        // Compare-exchange loop that only ever raises the watermark; it stops once another thread
        // has stored a value at least as large as current.
        while (current > observed)
        {
            var previous = Interlocked.CompareExchange(ref _activeReturnHighWatermark, current, observed);
            if (previous == observed) return;
            observed = previous;
        }
    }
}

/// <summary>
/// Carries the full return result, with the first callback failure as its inner exception.
/// </summary>
internal sealed class SharedSurfaceReturnFailureException : InvalidOperationException
{
    internal SharedSurfaceReturnFailureException(SharedSurfaceReturnResult result)
        : base(CreateMessage(result), result.FirstCallbackFailure)
    {
        Result = result;
    }

    internal SharedSurfaceReturnResult Result { get; }

    private static string CreateMessage(SharedSurfaceReturnResult result)
    {
        // Ticks become milliseconds through the Stopwatch frequency; at 10,000,000 ticks per
        // second, 25,000 ticks give 2.5 and print as 2.500.
        var milliseconds = result.ElapsedStopwatchTicks * 1000.0 / Stopwatch.Frequency;
        return $"Shared NV12 ownership return failed with {result.Status} after {result.Attempts} attempts and " +
            $"{milliseconds:F3} ms; the published generation must not be reused.";
    }
}
