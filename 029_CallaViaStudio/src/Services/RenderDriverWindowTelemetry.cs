/*
 * Samples render-driver ticks into one bounded capture window at a time and turns them into a
 * timing summary. DriverStarted issues a nonzero generation that CaptureAsync requires. The
 * driver's Record calls reach whichever Window occupies the shared _active slot. CaptureAsync
 * claims that slot, waits the requested duration, closes the window and drains in-flight writers.
 * It then frees the slot and summarizes the samples. The slot changes only through
 * compare-exchange, so at most one window exists and a stale caller cannot clear a newer one.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Services;

/// <summary>
/// A one-process, fail-closed window over the scheduler-owned driver-thread work
/// interval. It does not observe producing, encoding, GPU, or display completion.
/// </summary>
internal sealed class RenderDriverWindowTelemetry
{
    /// <summary>
    /// Each window holds at most this many samples; later ones in the same window are only counted
    /// as overflow.
    /// </summary>
    internal const int MaximumSamples = 8192;

    /// <summary>
    /// Random per instance and copied into every snapshot.
    /// </summary>
    private readonly string _producerId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Incremented on each DriverStarted, so it is nonzero after the first start; zero in
    /// _runningGeneration therefore means no driver is running.
    /// </summary>
    private long _generation;
    private long _runningGeneration;
    private int _fps;
    /// <summary>
    /// Set only by CaptureAsync through compare-exchange from null, and cleared only once the
    /// window is closed and has no writers.
    /// </summary>
    private Window? _active;

    internal bool IsCapturing =>
        Volatile.Read(ref _active) is { } active && !active.IsClosed;

    /// <summary>
    /// Stays 1 after a window closes until its writers drain, which includes a lingering abandoned
    /// window.
    /// </summary>
    internal int ActiveCaptures =>
        Volatile.Read(ref _active) is { } active && !active.IsQuiescent ? 1 : 0;

    internal long DriverStarted(int fps)
    {
        long generation = Interlocked.Increment(ref _generation);
        // fps is written before the generation, so a reader that sees the new generation also sees
        // at least this fps.
        Volatile.Write(ref _fps, fps);
        Volatile.Write(ref _runningGeneration, generation);
        return generation;
    }

    /// <summary>
    /// Clears the running generation only if it still matches, so a late stop from run 1 after run
    /// 2 started leaves 2 in place.
    /// </summary>
    internal void DriverStopped(long generation) =>
        Interlocked.CompareExchange(ref _runningGeneration, 0, generation);

    internal void Record(
        long generation,
        long sequence,
        long completedNs,
        long workElapsedNs,
        bool renderAttempted,
        int sinkCount,
        long schedulerFrameCount)
    {
        // With no capture active, the driver tick returns without building a sample.
        if (Volatile.Read(ref _active) is not { } active)
        {
            return;
        }

        var sample = new Sample(
            generation,
            sequence,
            completedNs,
            workElapsedNs,
            renderAttempted,
            sinkCount,
            schedulerFrameCount);
        // The window may already be closed; Window.Record then discards the sample.
        active.Record(in sample);
    }

    internal async Task<Snapshot> CaptureAsync(int durationMs, CancellationToken cancellationToken)
    {
        // Valid durations are 1 to 30,000 ms; anything else throws before any state changes.
        ArgumentOutOfRangeException.ThrowIfLessThan(durationMs, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(durationMs, 30_000);
        cancellationToken.ThrowIfCancellationRequested();

        if (Volatile.Read(ref _active) is { IsQuiescent: true } lingering)
        {
            // This is the only removal path while an abandoned capture still owns
            // the active slot; it is generation-checked by object identity.
            Interlocked.CompareExchange(ref _active, null, lingering);
        }

        // Zero means no driver is running, so the capture fails with UnavailableException.
        long generation = Volatile.Read(ref _runningGeneration);
        if (generation == 0)
        {
            throw new UnavailableException();
        }

        long startedNs = MonotonicClock.NowNs;
        // A 500 ms capture puts the deadline at startedNs + 500,000,000; checked arithmetic throws
        // instead of wrapping.
        var window = new Window(generation, startedNs, checked(startedNs + (long)durationMs * 1_000_000));
        // Publishes the window only into an empty slot; an open or still-draining window makes
        // this capture fail with BusyException.
        if (Interlocked.CompareExchange(ref _active, window, null) is not null)
        {
            throw new BusyException();
        }

        int fps = Volatile.Read(ref _fps);
        bool cleanup = false;
        try
        {
            // On cancellation the finally block still closes and drains the window, then
            // OperationCanceledException propagates and no snapshot is returned.
            await Task.Delay(durationMs, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Closing first makes new Record calls return early, so the quiescence wait covers
            // only writers already inside.
            window.Close();
            cleanup = await window.WaitForQuiescenceAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // If writers did not drain within two seconds the window keeps the slot; a later
            // CaptureAsync removes it once quiescent, and until then captures report busy.
            if (cleanup)
            {
                Interlocked.CompareExchange(ref _active, null, window);
            }
        }

        long closedNs = MonotonicClock.NowNs;
        // The running generation is read after close; a stop or restart during the window makes it
        // differ from the window's generation.
        return window.Summarize(
            _producerId,
            fps,
            Volatile.Read(ref _runningGeneration),
            closedNs,
            cleanup);
    }

    /// <summary>
    /// One driver tick; CompletedNs is compared against window bounds taken from
    /// MonotonicClock.NowNs.
    /// </summary>
    internal readonly record struct Sample(
        long Generation,
        long Sequence,
        long CompletedNs,
        long WorkElapsedNs,
        bool RenderAttempted,
        int SinkCount,
        long SchedulerFrameCount);

    internal sealed class BusyException : Exception;

    internal sealed class UnavailableException : Exception;

    /// <summary>
    /// Fixed-size sample buffer guarded by a lock that Record never waits on, plus counters for
    /// every sample it drops.
    /// </summary>
    internal sealed class Window
    {
        private readonly object _gate = new();
        private readonly Sample[] _samples = new Sample[MaximumSamples];
        private readonly long _generation;
        private readonly long _startedNs;
        private readonly long _deadlineNs;
        /// <summary>
        /// Number of Record calls in progress; quiescence needs this at zero after Close.
        /// </summary>
        private int _writers;
        private int _closed;
        private int _count;
        private long _contentionDrops;
        private long _overflow;
        private long _outside;

        public Window(long generation, long startedNs, long deadlineNs)
        {
            _generation = generation;
            _startedNs = startedNs;
            _deadlineNs = deadlineNs;
        }

        internal bool IsClosed => Volatile.Read(ref _closed) != 0;

        internal bool IsQuiescent => IsClosed && Volatile.Read(ref _writers) == 0;

        internal void EnterWriter() => Interlocked.Increment(ref _writers);

        internal void ExitWriter() => Interlocked.Decrement(ref _writers);

        internal async Task<bool> WaitForQuiescenceAsync(TimeSpan timeout)
        {
            long started = Stopwatch.GetTimestamp();
            // Polls about every millisecond and returns false once the timeout elapses without
            // quiescence.
            while (!IsQuiescent)
            {
                if (Stopwatch.GetElapsedTime(started) >= timeout)
                {
                    return false;
                }

                await Task.Delay(1).ConfigureAwait(false);
            }

            return true;
        }

        internal void Record(in Sample sample)
        {
            // Registering as a writer before checking the closed flag means a call that starts
            // after quiescence was observed sees the window closed and writes nothing.
            EnterWriter();
            try
            {
                if (IsClosed)
                {
                    return;
                }
                // Both bounds are inclusive; samples completing outside them are only counted.
                if (sample.CompletedNs < _startedNs || sample.CompletedNs > _deadlineNs)
                {
                    Interlocked.Increment(ref _outside);
                    return;
                }
                // Concurrent Record calls never block; the one that loses the lock counts a
                // contention drop.
                if (!Monitor.TryEnter(_gate))
                {
                    Interlocked.Increment(ref _contentionDrops);
                    return;
                }

                try
                {
                    // Checked again under the lock because Close may have run since the first
                    // check.
                    if (IsClosed)
                    {
                        return;
                    }
                    if (_count == _samples.Length)
                    {
                        _overflow++;
                        return;
                    }

                    _samples[_count++] = sample;
                }
                finally
                {
                    Monitor.Exit(_gate);
                }
            }
            finally
            {
                ExitWriter();
            }
        }

        internal void Close() => Volatile.Write(ref _closed, 1);

        internal Snapshot Summarize(
            string producerId,
            int fps,
            long endGeneration,
            long closedNs,
            bool cleanup)
        {
            // Without confirmed drain a writer may still touch the buffer, so it is not read; the
            // snapshot carries only the counters.
            if (!cleanup)
            {
                return EmptySnapshot("cleanup_pending", producerId, fps, endGeneration, closedNs, cleanup);
            }

            Sample[] samples = _samples.AsSpan(0, _count).ToArray();
            double[] intervals = new double[Math.Max(0, samples.Length - 1)];
            double[] work = new double[samples.Length];
            int intervalCount = 0;
            int workCount = 0;
            int sequenceDiscontinuities = 0;
            // True when the window started with no driver or the driver's generation at the end
            // differs, for example after a stop (0) or a restart.
            bool producerChanged = _generation == 0 || endGeneration != _generation;
            long schedulerMissedSlots = 0;
            foreach (Sample sample in samples)
            {
                producerChanged |= sample.Generation != _generation;
                // A SchedulerFrameCount of 3 adds 2 missed slots; counts of 0 or 1 add nothing.
                schedulerMissedSlots += Math.Max(0, sample.SchedulerFrameCount - 1);
                // Work counts only when it began inside the window: completed at start+10 ms with
                // 20 ms elapsed began before start and is excluded.
                if (sample.WorkElapsedNs >= 0
                    && sample.CompletedNs - sample.WorkElapsedNs >= _startedNs)
                {
                    work[workCount++] = sample.WorkElapsedNs / 1_000_000.0;
                }
            }

            for (int i = 1; i < samples.Length; i++)
            {
                Sample previous = samples[i - 1];
                Sample current = samples[i];
                // Intervals are taken only between consecutive sequences of one generation with
                // rising time; sequences 5, 6, 8 yield one interval and one discontinuity.
                if (previous.Generation != current.Generation
                    || current.Sequence != previous.Sequence + 1
                    || current.CompletedNs <= previous.CompletedNs)
                {
                    sequenceDiscontinuities++;
                    continue;
                }
                intervals[intervalCount++] = (current.CompletedNs - previous.CompletedNs) / 1_000_000.0;
            }

            // A producer change takes precedence, then fewer than two samples, then any drop or
            // gap; outside-window samples do not affect the status.
            string status = producerChanged
                ? "producer_changed_or_unavailable"
                : samples.Length < 2
                    ? "insufficient_samples"
                    : _contentionDrops == 0 && _overflow == 0 && sequenceDiscontinuities == 0
                        ? "observed"
                        : "incomplete";
            return new Snapshot(
                status,
                producerId,
                _generation,
                endGeneration,
                fps,
                _startedNs,
                _deadlineNs,
                closedNs,
                samples.Length == 0 ? null : samples[0].CompletedNs,
                samples.Length == 0 ? null : samples[^1].CompletedNs,
                samples.Length,
                samples.LongCount(sample => sample.RenderAttempted),
                samples.LongCount(sample => sample.SinkCount == 0),
                samples.LongCount(sample => sample.SinkCount > 0),
                schedulerMissedSlots,
                _contentionDrops,
                _overflow,
                _outside,
                sequenceDiscontinuities,
                cleanup,
                Summary(intervals, intervalCount),
                Summary(work, workCount));
        }

        /// <summary>
        /// Sorts the first count values in place and takes nearest-rank percentiles: with 10 values
        /// p50 is index 4 and p95 and p99 are both index 9.
        /// </summary>
        private static Distribution Summary(double[] values, int count)
        {
            if (count == 0)
            {
                return new Distribution(0, null, null, null, null);
            }
            Array.Sort(values, 0, count);
            return new Distribution(
                count,
                values[(int)Math.Ceiling(count * 0.50) - 1],
                values[(int)Math.Ceiling(count * 0.95) - 1],
                values[(int)Math.Ceiling(count * 0.99) - 1],
                values[count - 1]);
        }

        /// <summary>
        /// Keeps the window's drop counters but reports no sample statistics.
        /// </summary>
        private Snapshot EmptySnapshot(
            string status,
            string producerId,
            int fps,
            long endGeneration,
            long closedNs,
            bool cleanup)
        {
            return new Snapshot(
                status,
                producerId,
                _generation,
                endGeneration,
                fps,
                _startedNs,
                _deadlineNs,
                closedNs,
                null,
                null,
                0,
                0,
                0,
                0,
                0,
                _contentionDrops,
                _overflow,
                _outside,
                0,
                cleanup,
                Summary([], 0),
                Summary([], 0));
        }
    }

    internal sealed record Distribution(
        int Count,
        double? P50Ms,
        double? P95Ms,
        double? P99Ms,
        double? MaxMs);

    internal sealed record Snapshot(
        string Status,
        string ProducerId,
        long StartGeneration,
        long EndGeneration,
        int NominalFps,
        long StartedNs,
        long DeadlineNs,
        long ClosedNs,
        long? FirstSampleNs,
        long? LastSampleNs,
        int SampleCount,
        long RenderAttemptedTicks,
        long NoOutputSinkTicks,
        long OutputSinkTicks,
        long SchedulerMissedSlots,
        long ContentionDrops,
        long OverflowSamples,
        long OutsideWindowSamples,
        int SequenceDiscontinuities,
        bool CleanupConfirmed,
        Distribution DriverTickIntervals,
        Distribution DriverWorkElapsed)
    {
        public string Clock => "dotnet_stopwatch_nanoseconds";

        public int ProcessId => Environment.ProcessId;

        public string Scope =>
            "one render-driver work-completion window; renderAttempted is not producing or GPU/display completion";

        public string DocumentIdentity => "not_attested";

        public string EdgeCoverage =>
            "before-first/after-last ticks unobserved; first work interval can start before window and is excluded";

        public bool PerformanceVerdictAssessed => false;

        /// <summary>
        /// With no samples both unobserved spans equal the full window length, deadline minus
        /// start.
        /// </summary>
        public long LeadingUnobservedNs =>
            (FirstSampleNs ?? DeadlineNs) - StartedNs;

        public long TrailingUnobservedNs =>
            DeadlineNs - (LastSampleNs ?? StartedNs);
    }
}
