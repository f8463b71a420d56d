/*
 * Turns raw WASAPI capture counters into a pass/fail evidence report over a time window. The
 * accumulator counts session lifecycle events and buffer get/release results, publishing them
 * under a sequence counter. Snapshot copies all counters without locking and retries whenever a
 * write overlaps the copy. Create takes two such snapshots, a before and an after, and subtracts
 * them counter by counter. It then judges lease balance, session state and allocation to decide
 * whether the window counts as production ready.
 */
using System;
using System.Threading;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Per-window deltas for the monotonic counters, the after-snapshot levels for outstanding and peak
/// leases, and the four verdict flags computed by Create.
/// </summary>
internal readonly record struct WasapiNativeCaptureEvidenceWindow(
    long GetBufferCallCount,
    long AcquiredPacketLeaseCount,
    long BufferEmptyResultCount,
    long InvalidPacketLeaseResultCount,
    long GetBufferFailureCount,
    long ReleaseBufferCallCount,
    long ReleasedPacketLeaseCount,
    long ReleaseBufferFailureCount,
    long OutstandingPacketLeaseCount,
    long PeakOutstandingPacketLeaseCount,
    long OwnerThreadAllocatedBytes,
    long SessionOpenTransitionCount,
    long SessionStartTransitionCount,
    long SessionRunEnterTransitionCount,
    long SessionRunExitTransitionCount,
    long SessionStopAttemptTransitionCount,
    long SessionStopTransitionCount,
    long SessionDisposeAttemptTransitionCount,
    long SessionDisposeTransitionCount,
    bool PacketOwnershipBalanced,
    bool ActiveSessionLifecycleValid,
    bool NoLifecycleTransitions,
    bool ProductionReady)
{
    /// <summary>
    /// Both snapshots must come from the same accumulator, with before taken first; any counter
    /// that went backwards throws ArgumentException rather than yielding a negative delta.
    /// </summary>
    internal static WasapiNativeCaptureEvidenceWindow Create(
        WasapiNativeCaptureEvidenceSnapshot before,
        WasapiNativeCaptureEvidenceSnapshot after)
    {
        // Lifecycle deltas only feed the no-lifecycle verdict, so any open, start, stop or dispose
        // inside the window fails it.
        long transitionOpen = SubtractMonotonic(before.SessionOpenCount, after.SessionOpenCount, nameof(before.SessionOpenCount));
        long transitionStart = SubtractMonotonic(before.SessionStartCount, after.SessionStartCount, nameof(before.SessionStartCount));
        long transitionRunEnter = SubtractMonotonic(before.SessionRunEnterCount, after.SessionRunEnterCount, nameof(before.SessionRunEnterCount));
        long transitionRunExit = SubtractMonotonic(before.SessionRunExitCount, after.SessionRunExitCount, nameof(before.SessionRunExitCount));
        long transitionStopAttempt = SubtractMonotonic(before.SessionStopAttemptCount, after.SessionStopAttemptCount, nameof(before.SessionStopAttemptCount));
        long transitionStop = SubtractMonotonic(before.SessionStopCount, after.SessionStopCount, nameof(before.SessionStopCount));
        long transitionDisposeAttempt = SubtractMonotonic(before.SessionDisposeAttemptCount, after.SessionDisposeAttemptCount, nameof(before.SessionDisposeAttemptCount));
        long transitionDispose = SubtractMonotonic(before.SessionDisposeCount, after.SessionDisposeCount, nameof(before.SessionDisposeCount));
        // Example: GetBuffer rising from 10 to 25 gives 15 calls in the window, which must be
        // fully accounted for by acquired, empty, invalid and failed results below.
        long getBuffer = SubtractMonotonic(before.GetBufferCallCount, after.GetBufferCallCount, nameof(before.GetBufferCallCount));
        long acquired = SubtractMonotonic(before.AcquiredPacketLeaseCount, after.AcquiredPacketLeaseCount, nameof(before.AcquiredPacketLeaseCount));
        long empty = SubtractMonotonic(before.BufferEmptyResultCount, after.BufferEmptyResultCount, nameof(before.BufferEmptyResultCount));
        long invalid = SubtractMonotonic(before.InvalidPacketLeaseResultCount, after.InvalidPacketLeaseResultCount, nameof(before.InvalidPacketLeaseResultCount));
        long getFailure = SubtractMonotonic(before.GetBufferFailureCount, after.GetBufferFailureCount, nameof(before.GetBufferFailureCount));
        long release = SubtractMonotonic(before.ReleaseBufferCallCount, after.ReleaseBufferCallCount, nameof(before.ReleaseBufferCallCount));
        long released = SubtractMonotonic(before.ReleasedPacketLeaseCount, after.ReleasedPacketLeaseCount, nameof(before.ReleasedPacketLeaseCount));
        long releaseFailure = SubtractMonotonic(before.ReleaseBufferFailureCount, after.ReleaseBufferFailureCount, nameof(before.ReleaseBufferFailureCount));
        // Allocation is a delta too, so bytes allocated before the window do not count against
        // readiness.
        long allocatedBytes = SubtractMonotonic(before.OwnerThreadAllocatedBytes, after.OwnerThreadAllocatedBytes, nameof(before.OwnerThreadAllocatedBytes));

        // The peak values are only checked for regression here; the results are discarded, and the
        // verdicts read the after-snapshot peaks directly.
        SubtractMonotonic(before.PeakOpenSessionCount, after.PeakOpenSessionCount, nameof(before.PeakOpenSessionCount));
        SubtractMonotonic(
            before.PeakOutstandingPacketLeaseCount,
            after.PeakOutstandingPacketLeaseCount,
            nameof(before.PeakOutstandingPacketLeaseCount));

        // The window needs at least one acquired packet. Every GetBuffer call must be classified,
        // with no invalid or failed results, and each acquired lease must be released exactly
        // once. No lease may be left outstanding, and the session peak must be exactly one lease,
        // meaning leases never overlapped. Example: 15 calls = 12 acquired + 3 empty + 0 + 0
        // balances when release and released are both 12.
        bool ownershipBalanced =
            getBuffer > 0 &&
            acquired > 0 &&
            getBuffer == acquired + empty + invalid + getFailure &&
            invalid == 0 &&
            getFailure == 0 &&
            release == acquired &&
            released == acquired &&
            releaseFailure == 0 &&
            after.OutstandingPacketLeaseCount == 0 &&
            after.PeakOutstandingPacketLeaseCount == 1;

        // Uses absolute after-values, not deltas: exactly one session open and not disposed,
        // started but not stopped, inside its run loop, and never more than one open at once.
        // Every stop or dispose attempt must also have completed.
        bool sessionValid =
            after.SessionOpenCount > 0 &&
            after.SessionOpenCount - after.SessionDisposeCount == 1 &&
            after.SessionStartCount - after.SessionStopCount == 1 &&
            after.SessionRunEnterCount - after.SessionRunExitCount == 1 &&
            after.SessionStopAttemptCount == after.SessionStopCount &&
            after.SessionDisposeAttemptCount == after.SessionDisposeCount &&
            after.PeakOpenSessionCount == 1;
        // True only if the window saw no lifecycle event of any kind.
        bool noLifecycle =
            transitionOpen == 0 &&
            transitionStart == 0 &&
            transitionRunEnter == 0 &&
            transitionRunExit == 0 &&
            transitionStopAttempt == 0 &&
            transitionStop == 0 &&
            transitionDisposeAttempt == 0 &&
            transitionDispose == 0;
        // Readiness also requires that the owner thread allocated nothing during the window.
        bool productionReady = ownershipBalanced && sessionValid && noLifecycle && allocatedBytes == 0;
        return new WasapiNativeCaptureEvidenceWindow(
            getBuffer,
            acquired,
            empty,
            invalid,
            getFailure,
            release,
            released,
            releaseFailure,
            after.OutstandingPacketLeaseCount,
            after.PeakOutstandingPacketLeaseCount,
            allocatedBytes,
            transitionOpen,
            transitionStart,
            transitionRunEnter,
            transitionRunExit,
            transitionStopAttempt,
            transitionStop,
            transitionDisposeAttempt,
            transitionDispose,
            ownershipBalanced,
            sessionValid,
            noLifecycle,
            productionReady);
    }

    /// <summary>
    /// Returns after minus before for a counter that may only grow. Example: 5 then 3 throws naming
    /// the field, while 5 then 9 returns 4.
    /// </summary>
    private static long SubtractMonotonic(long before, long after, string fieldName)
    {
        // A negative before value is rejected too, so the delta is always computed from a
        // non-negative base.
        if (before < 0 || after < before)
        {
            throw new ArgumentException($"Native evidence counter '{fieldName}' regressed from {before} to {after}.", nameof(after));
        }

        return checked(after - before);
    }
}

/// <summary>
/// Holds cumulative capture counters written through Record methods, bracketed by
/// BeginWrite/EndWrite, and read as a consistent copy through Snapshot.
/// </summary>
internal sealed class WasapiNativeCaptureEvidenceAccumulator
{
    /// <summary>
    /// Odd while a write is in progress and even otherwise; each completed write advances it by
    /// two.
    /// </summary>
    private long _writeSequence;
    private long _sessionOpenCount;
    private long _sessionStartCount;
    private long _sessionRunEnterCount;
    private long _sessionRunExitCount;
    private long _sessionStopAttemptCount;
    private long _sessionStopCount;
    private long _sessionDisposeAttemptCount;
    private long _sessionDisposeCount;
    /// <summary>
    /// Count of currently open sessions; it only drives the open-session peak and is not included
    /// in snapshots.
    /// </summary>
    private long _activeSessionCount;
    private long _peakOpenSessionCount;
    private long _getBufferCallCount;
    private long _acquiredPacketLeaseCount;
    private long _bufferEmptyResultCount;
    private long _invalidPacketLeaseResultCount;
    private long _getBufferFailureCount;
    private long _releaseBufferCallCount;
    private long _releasedPacketLeaseCount;
    private long _releaseBufferFailureCount;
    /// <summary>
    /// Holds the latest reported level rather than a running sum, unlike the counters above it.
    /// </summary>
    private long _outstandingPacketLeaseCount;
    private long _peakOutstandingPacketLeaseCount;
    private long _ownerThreadAllocatedBytes;

    /// <summary>
    /// Open both bumps the total and raises the peak if this makes more sessions concurrently open
    /// than ever before.
    /// </summary>
    internal void RecordSessionOpened()
    {
        BeginWrite();
        _sessionOpenCount++;
        _activeSessionCount++;
        _peakOpenSessionCount = Math.Max(_peakOpenSessionCount, _activeSessionCount);
        EndWrite();
    }

    internal void RecordSessionStarted()
    {
        BeginWrite();
        _sessionStartCount++;
        EndWrite();
    }

    internal void RecordSessionRunEntered()
    {
        BeginWrite();
        _sessionRunEnterCount++;
        EndWrite();
    }

    internal void RecordSessionRunExited()
    {
        BeginWrite();
        _sessionRunExitCount++;
        EndWrite();
    }

    internal void RecordSessionStopAttempted()
    {
        BeginWrite();
        _sessionStopAttemptCount++;
        EndWrite();
    }

    internal void RecordSessionStopped()
    {
        BeginWrite();
        _sessionStopCount++;
        EndWrite();
    }

    internal void RecordSessionDisposeAttempted()
    {
        BeginWrite();
        _sessionDisposeAttemptCount++;
        EndWrite();
    }

    /// <summary>
    /// Decrementing the active count lets a later open reuse the same level without raising the
    /// peak.
    /// </summary>
    internal void RecordSessionDisposed()
    {
        BeginWrite();
        _sessionDisposeCount++;
        _activeSessionCount--;
        EndWrite();
    }

    /// <summary>
    /// Progress count fields are added, so each report must carry only the increments since the
    /// previous report. Outstanding leases are replaced and the peak is kept as a running maximum.
    /// </summary>
    internal void RecordCaptureProgress(in WasapiNativeCaptureProgress progress)
    {
        BeginWrite();
        _getBufferCallCount += progress.GetBufferCallCount;
        _acquiredPacketLeaseCount += progress.AcquiredPacketLeaseCount;
        _bufferEmptyResultCount += progress.BufferEmptyResultCount;
        _invalidPacketLeaseResultCount += progress.InvalidPacketLeaseResultCount;
        _getBufferFailureCount += progress.GetBufferFailureCount;
        _releaseBufferCallCount += progress.ReleaseBufferCallCount;
        _releasedPacketLeaseCount += progress.ReleasedPacketLeaseCount;
        _releaseBufferFailureCount += progress.ReleaseBufferFailureCount;
        _outstandingPacketLeaseCount = progress.OutstandingPacketLeaseCount;
        _peakOutstandingPacketLeaseCount = Math.Max(
            _peakOutstandingPacketLeaseCount,
            progress.PeakOutstandingPacketLeaseCount);
        _ownerThreadAllocatedBytes += progress.OwnerThreadAllocatedBytes;
        EndWrite();
    }

    /// <summary>
    /// Returns a copy where every field comes from the same moment between writes, spinning while a
    /// write is in progress.
    /// </summary>
    internal WasapiNativeCaptureEvidenceSnapshot Snapshot()
    {
        SpinWait spinner = default;
        while (true)
        {
            long sequenceBefore = Volatile.Read(in _writeSequence);
            // An odd sequence means a writer is mid-update, so reading now could mix old and new
            // values.
            if ((sequenceBefore & 1) != 0)
            {
                spinner.SpinOnce();
                continue;
            }

            WasapiNativeCaptureEvidenceSnapshot snapshot = new WasapiNativeCaptureEvidenceSnapshot(
                Volatile.Read(in _sessionOpenCount),
                Volatile.Read(in _sessionStartCount),
                Volatile.Read(in _sessionRunEnterCount),
                Volatile.Read(in _sessionRunExitCount),
                Volatile.Read(in _sessionStopAttemptCount),
                Volatile.Read(in _sessionStopCount),
                Volatile.Read(in _sessionDisposeAttemptCount),
                Volatile.Read(in _sessionDisposeCount),
                Volatile.Read(in _peakOpenSessionCount),
                Volatile.Read(in _getBufferCallCount),
                Volatile.Read(in _acquiredPacketLeaseCount),
                Volatile.Read(in _bufferEmptyResultCount),
                Volatile.Read(in _invalidPacketLeaseResultCount),
                Volatile.Read(in _getBufferFailureCount),
                Volatile.Read(in _releaseBufferCallCount),
                Volatile.Read(in _releasedPacketLeaseCount),
                Volatile.Read(in _releaseBufferFailureCount),
                Volatile.Read(in _outstandingPacketLeaseCount),
                Volatile.Read(in _peakOutstandingPacketLeaseCount),
                Volatile.Read(in _ownerThreadAllocatedBytes));
            // A changed sequence means a write started, and possibly finished, during the copy, so
            // the copy is thrown away and retried.
            long sequenceAfter = Volatile.Read(in _writeSequence);
            if (sequenceBefore == sequenceAfter)
            {
                return snapshot;
            }

            spinner.SpinOnce();
        }
    }

    /// <summary>
    /// The first increment makes the sequence odd, and EndWrite's increment makes it even again.
    /// </summary>
    private void BeginWrite() => Interlocked.Increment(ref _writeSequence);

    private void EndWrite() => Interlocked.Increment(ref _writeSequence);
}
