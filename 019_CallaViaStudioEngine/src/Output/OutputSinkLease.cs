/*
 * Guards a sink with a counted lease: callers acquire before using the sink and release afterward.
 * Stopping closes admission, and the lease reports drained once the in-flight count reaches zero
 * after the stop. An optional OutputMediaAdmissionGate further limits media and plain
 * acquisitions, while callback acquisitions bypass it. A single waiter can wait for processing to
 * reach a media cutoff. Publishing progress, reporting a failure, the last release and stopping
 * each re-evaluate that waiter.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

internal sealed class OutputSinkLeaseAcquireHooks
{
    internal OutputSinkLeaseAcquireHooks(Action? afterFirstAdmissionRead, Action? afterIncrement)
    {
        AfterFirstAdmissionRead = afterFirstAdmissionRead;
        AfterIncrement = afterIncrement;
    }

    internal Action? AfterFirstAdmissionRead { get; }

    internal Action? AfterIncrement { get; }
}

internal sealed class OutputSinkLease<TSink>
    where TSink : class
{
    private readonly string _name;
    private readonly OutputSinkLeaseAcquireHooks? _acquireHooks;
    private readonly OutputMediaAdmissionGate? _mediaAdmission;
    private readonly OutputRuntimeMetricsSession? _runtimeMetrics;
    /// <summary>
    /// Completes once admission is closed and nothing is in flight. Asynchronous continuations keep
    /// awaiting code off the thread that performs the last release.
    /// </summary>
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _firstWindowObserved = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds 1 while acquisitions are admitted and 0 after a stop. It is an int so
    /// Interlocked.Exchange can write it.
    /// </summary>
    private int _accepting = 1;
    private int _inFlight;
    private int _terminalNv12FailureSignaled;
    /// <summary>
    /// Starts below every valid timestamp, which must be positive, so no cutoff counts as reached
    /// before the first publish.
    /// </summary>
    private long _processedMediaThroughTimestampNs = long.MinValue;
    private Exception? _mediaProcessingFailure;
    /// <summary>
    /// At most one waiter is ever installed, and later requests must name the same cutoff.
    /// </summary>
    private MediaProcessingWaiter? _mediaProcessingWaiter;

    internal OutputSinkLease(
        string name,
        TSink sink,
        OutputSinkLeaseAcquireHooks? acquireHooks = null,
        OutputMediaAdmissionGate? mediaAdmission = null,
        OutputRuntimeMetricsSession? runtimeMetrics = null)
    {
        _name = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("Lease name is required.", nameof(name))
            : name;
        Sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _acquireHooks = acquireHooks;
        _mediaAdmission = mediaAdmission;
        _runtimeMetrics = runtimeMetrics;
    }

    internal TSink Sink { get; }

    internal string Name => _name;

    internal OutputRuntimeMetricsSession? RuntimeMetrics => _runtimeMetrics;

    internal int InFlight => Volatile.Read(ref _inFlight);

    internal bool IsCallbackAdmissionOpen => Volatile.Read(ref _accepting) != 0;

    internal OutputSinkLeaseState State
    {
        get
        {
            if (!_drained.Task.IsCompleted)
            {
                // Any cutoff set on the gate counts as StopRequested, even though timestamps below
                // that cutoff are still admitted.
                return Volatile.Read(ref _accepting) == 0 ||
                       _mediaAdmission?.IsAccepting == false
                    ? OutputSinkLeaseState.StopRequested
                    : OutputSinkLeaseState.Running;
            }

            return OutputSinkLeaseState.Drained;
        }
    }

    internal Task DrainCompletion => _drained.Task;

    internal Task FirstWindowObserved => _firstWindowObserved.Task;

    internal void MarkFirstWindowObserved() => _firstWindowObserved.TrySetResult();

    /// <summary>
    /// Only the first caller gets true, so a terminal failure is acted on once.
    /// </summary>
    internal bool TrySignalTerminalNv12Failure()
        => Interlocked.Exchange(ref _terminalNv12FailureSignaled, 1) == 0;

    internal bool TryAcquire()
    {
        return TryAcquireCore(hasMediaTimestamp: false, mediaTimestampNs: 0, ignoreMediaAdmission: false);
    }

    internal bool TryAcquireCallback()
    {
        return TryAcquireCore(hasMediaTimestamp: false, mediaTimestampNs: 0, ignoreMediaAdmission: true);
    }

    internal bool TryAcquireMedia(long mediaTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mediaTimestampNs);
        return TryAcquireCore(hasMediaTimestamp: true, mediaTimestampNs, ignoreMediaAdmission: false);
    }

    private bool TryAcquireCore(
        bool hasMediaTimestamp,
        long mediaTimestampNs,
        bool ignoreMediaAdmission)
    {
        // The order check, increment, recheck closes the race with StopAccepting. If a stop lands
        // after the first check, the recheck sees it and Release undoes the increment, which can
        // also complete the drain.
        if (!AcceptsAdmission(hasMediaTimestamp, mediaTimestampNs, ignoreMediaAdmission))
        {
            return false;
        }

        // The hooks run at the two points where a concurrent stop can interleave, letting callers
        // force those orderings.
        _acquireHooks?.AfterFirstAdmissionRead?.Invoke();
        Interlocked.Increment(ref _inFlight);
        _acquireHooks?.AfterIncrement?.Invoke();

        if (AcceptsAdmission(hasMediaTimestamp, mediaTimestampNs, ignoreMediaAdmission))
        {
            return true;
        }

        Release();
        return false;
    }

    private bool AcceptsAdmission(
        bool hasMediaTimestamp,
        long mediaTimestampNs,
        bool ignoreMediaAdmission)
    {
        if (Volatile.Read(ref _accepting) == 0)
        {
            return false;
        }

        // Callback acquisitions, and leases without a gate, depend only on the lease's own flag.
        if (_mediaAdmission is null || ignoreMediaAdmission)
        {
            return true;
        }

        // Without a timestamp, any cutoff on the gate refuses the acquisition; with a timestamp,
        // only values below the cutoff pass.
        if (!hasMediaTimestamp)
        {
            return _mediaAdmission.IsAccepting;
        }

        return _mediaAdmission.AcceptsMediaTimestamp(mediaTimestampNs);
    }

    internal void PublishProcessedMediaThrough(long timestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampNs);

        long observedTimestampNs;
        do
        {
            observedTimestampNs = Volatile.Read(ref _processedMediaThroughTimestampNs);
            // Progress only moves forward, so publishing 100 after 200 leaves 200. The waiter is
            // re-evaluated in either case.
            if (observedTimestampNs >= timestampNs)
            {
                break;
            }
        }
        while (Interlocked.CompareExchange(
            ref _processedMediaThroughTimestampNs,
            timestampNs,
            observedTimestampNs) != observedTimestampNs);

        TryCompleteMediaProcessingWaiter();
    }

    internal void ReportMediaProcessingFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Only the first reported failure is stored; later ones are dropped.
        Interlocked.CompareExchange(ref _mediaProcessingFailure, failure, null);
        TryCompleteMediaProcessingWaiter();
    }

    internal Task WaitForProcessedMediaThroughAsync(long cutoffTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cutoffTimestampNs);

        var candidate = new MediaProcessingWaiter(cutoffTimestampNs);
        // If a waiter is already installed, it wins over the new candidate, and a different cutoff
        // throws rather than replacing it.
        var waiter = Interlocked.CompareExchange(ref _mediaProcessingWaiter, candidate, null) ?? candidate;
        if (waiter.CutoffTimestampNs != cutoffTimestampNs)
        {
            throw new InvalidOperationException(
                $"Output sink lease '{_name}' already waits for media cutoff {waiter.CutoffTimestampNs}, not {cutoffTimestampNs}.");
        }

        // Checking right away lets a cutoff already reached, or a lease already stopped and idle,
        // complete at once.
        TryCompleteMediaProcessingWaiter();
        return waiter.Completion.Task;
    }

    private void TryCompleteMediaProcessingWaiter()
    {
        var waiter = Volatile.Read(ref _mediaProcessingWaiter);
        // Nothing is decided while acquisitions are in flight, because the release that reaches
        // zero calls back here.
        if (waiter is null || Volatile.Read(ref _inFlight) != 0)
        {
            return;
        }

        var failure = Volatile.Read(ref _mediaProcessingFailure);
        if (failure is not null)
        {
            waiter.Completion.TrySetException(new InvalidOperationException(
                $"Output sink lease '{_name}' failed before media cutoff {waiter.CutoffTimestampNs}.",
                failure));
            return;
        }

        // Never cancel the waiter after callback cutoff: this is the drain barrier proving
        // every callback accepted before the cutoff has completed processing.
        if (Volatile.Read(ref _processedMediaThroughTimestampNs) >= waiter.CutoffTimestampNs)
        {
            waiter.Completion.TrySetResult();
        }
        else if (Volatile.Read(ref _accepting) == 0)
        {
            // The lease is stopped and idle yet short of the cutoff, so no more progress can
            // arrive. For example, processed through 400 with a cutoff of 500 fails here.
            waiter.Completion.TrySetException(new InvalidOperationException(
                $"Output sink lease '{_name}' stopped before media cutoff {waiter.CutoffTimestampNs}."));
        }
    }

    internal void Release()
    {
        int observed;
        do
        {
            observed = Volatile.Read(ref _inFlight);
            // An unmatched release throws before decrementing, so the count never goes below zero.
            if (observed <= 0)
            {
                throw new InvalidOperationException(
                    $"Output sink lease '{_name}' released without a matching acquire.");
            }
        }
        while (Interlocked.CompareExchange(ref _inFlight, observed - 1, observed) != observed);

        // observed is the count before the decrement, so 1 means this release brought it to zero.
        if (observed == 1)
        {
            TryCompleteMediaProcessingWaiter();
        }

        // Signal once, on the release that actually reaches zero.
        // No empty callback and no sentinel is involved.
        if (observed == 1 && Volatile.Read(ref _accepting) == 0)
        {
            _drained.TrySetResult();
        }
    }

    internal void StopAccepting()
    {
        Interlocked.Exchange(ref _accepting, 0);
        // With nothing in flight, a waiter short of its cutoff fails now; otherwise the last
        // release decides. A waiter that already completed is left unchanged.
        TryCompleteMediaProcessingWaiter();

        // With nothing in flight, no release will come to complete the drain, so it completes
        // here. TrySetResult tolerates a last release that already completed it.
        if (Volatile.Read(ref _inFlight) == 0)
        {
            _drained.TrySetResult();
        }
    }

    internal OutputSinkLeaseStopResult Stop(TimeSpan timeout)
    {
        // If work is still in flight at the timeout, the result is TimedOutOwned, and the lease
        // stays stopped.
        StopAccepting();

        return WaitForDrain(timeout)
            ? OutputSinkLeaseStopResult.Drained
            : OutputSinkLeaseStopResult.TimedOutOwned;
    }

    internal bool WaitForDrain(TimeSpan timeout)
    {
        ValidateTimeout(timeout);

        // A completed drain returns without waiting, and Task.Wait returns false when the timeout
        // expires.
        return _drained.Task.IsCompleted || _drained.Task.Wait(timeout);
    }

    private static void ValidateTimeout(TimeSpan timeout)
    {
        // Accepts zero, positive spans up to int.MaxValue milliseconds, and
        // Timeout.InfiniteTimeSpan, which is the range Task.Wait(TimeSpan) takes.
        if ((timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan) ||
            timeout > TimeSpan.FromMilliseconds(int.MaxValue))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>
    /// Pairs a cutoff with its completion. Asynchronous continuations stop Release or Publish from
    /// running waiting code inline.
    /// </summary>
    private sealed class MediaProcessingWaiter
    {
        public MediaProcessingWaiter(long cutoffTimestampNs)
        {
            CutoffTimestampNs = cutoffTimestampNs;
            Completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal long CutoffTimestampNs { get; }

        internal TaskCompletionSource Completion { get; }
    }
}
