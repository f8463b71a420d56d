/*
 * Tracks how long external-image waits for preview presents take, using a fixed array of slots
 * whose packed word holds a generation number and a state. Begin claims a free slot and returns a
 * ticket of slot and generation. Observe with that ticket either checks a pending wait against the
 * optional deadline or completes it, and ObserveDeadlines and Snapshot sweep every active slot the
 * same way. State changes go through compare-exchange on the slot word, and brief transitional
 * states make other threads spin until the owning thread publishes the next state. Counters and
 * the duration metric are updated before the slot word is released, and Snapshot reports them
 * together with the oldest active wait.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Figures returned by Snapshot; the duration fields are copied from the latency metric's own
/// snapshot, and the active counts describe waits still holding a slot.
/// </summary>
internal readonly record struct PreviewExternalImageWaitTelemetrySnapshot(
    bool DeadlineConfigured,
    double DeadlineMilliseconds,
    long StartedCount,
    long CompletedCount,
    long SucceededCount,
    long FaultedCount,
    long CanceledCount,
    long DeadlineExceededCount,
    long CompletedAfterDeadlineCount,
    int ActivePresentCount,
    int ActiveDeadlineExceededCount,
    int ActivePresentHighWatermark,
    double OldestActivePresentMilliseconds,
    long DurationSamples,
    double AverageMilliseconds,
    double P50Milliseconds,
    double P95Milliseconds,
    double P99Milliseconds,
    double MaxMilliseconds);

/// <summary>
/// Ordinary external-image successes, faults, and cancellations are not preview
/// presentation interruptions. A generation-owned deadline transition records
/// the one deadline event, cancels only the current holder, and later completion
/// clears active deadline ownership without undercounting the earlier expiry.
/// </summary>
internal sealed class PreviewExternalImageWaitTelemetry
{
    /// <summary>
    /// Slot states kept in the low bits of each slot word; Free, Active and DeadlineExceeded are
    /// resting states, while Initializing, Claimed and DeadlineInitializing are held briefly by one
    /// thread and make Observe spin until that thread finishes.
    /// </summary>
    private const int OperationStateFree = 0;
    private const int OperationStateInitializing = 1;
    private const int OperationStateActive = 2;
    private const int OperationStateDeadlineExceeded = 3;
    private const int OperationStateClaimed = 4;
    private const int OperationStateDeadlineInitializing = 5;
    /// <summary>
    /// Three bits can hold states 0 to 7, so the mask is 7.
    /// </summary>
    private const int OperationStateBits = 3;
    private const long OperationStateMask = (1L << OperationStateBits) - 1;
    /// <summary>
    /// Capping generations at 2^60 - 1 keeps generation &lt;&lt; 3 at most 2^63 - 8, so a word
    /// stays non-negative and the shift back recovers the generation exactly; Begin wraps from this
    /// cap to 1, skipping 0.
    /// </summary>
    private const long MaximumOperationGeneration = (1L << 60) - 1;

    /// <summary>
    /// One word per concurrent present, indexed by ticket slot; an unused slot is 0, which reads as
    /// generation 0 and Free.
    /// </summary>
    private readonly long[] _operationWords;
    /// <summary>
    /// Start timestamp per slot, meaningful only while that slot's word is Active or
    /// DeadlineExceeded.
    /// </summary>
    private readonly long[] _startedTimestamps;
    /// <summary>
    /// Deadline in the same ticks as the timestamps; 0 turns deadline checks off.
    /// </summary>
    private readonly long _deadlineStopwatchTicks;
    private readonly long _timestampFrequency;
    private readonly PreviewFixedLatencyMetrics _duration;

    /// <summary>
    /// Cumulative totals that only grow.
    /// </summary>
    private long _startedCount;
    private long _completedCount;
    private long _succeededCount;
    private long _faultedCount;
    private long _canceledCount;
    private long _deadlineExceededCount;
    private long _completedAfterDeadlineCount;
    /// <summary>
    /// Live gauges: waits holding a slot, and those among them that passed the deadline; the
    /// watermark is the largest active count seen so far.
    /// </summary>
    private int _activePresentCount;
    private int _activeDeadlineExceededCount;
    private int _activePresentHighWatermark;

    /// <summary>
    /// Allocates one slot per allowed concurrent present. The frequency defaults to
    /// Stopwatch.Frequency and converts both the deadline and the durations to milliseconds, so it
    /// must be positive; a deadline of 0 disables deadline tracking.
    /// </summary>
    internal PreviewExternalImageWaitTelemetry(
        int maximumConcurrentPresents,
        long deadlineStopwatchTicks = 0,
        long? timestampFrequency = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumConcurrentPresents);
        ArgumentOutOfRangeException.ThrowIfNegative(deadlineStopwatchTicks);

        _timestampFrequency = timestampFrequency ?? Stopwatch.Frequency;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_timestampFrequency);
        _deadlineStopwatchTicks = deadlineStopwatchTicks;

        _operationWords = new long[maximumConcurrentPresents];
        _startedTimestamps = new long[maximumConcurrentPresents];
        _duration = new PreviewFixedLatencyMetrics(_timestampFrequency);
    }

    /// <summary>
    /// True while at least one wait has passed the deadline and has not yet completed.
    /// </summary>
    internal bool HasActiveDeadlineExceeded =>
        Volatile.Read(in _activeDeadlineExceededCount) != 0;

    /// <summary>
    /// Claims the lowest-numbered slot seen Free, bumps its generation and returns a ticket pairing
    /// the slot with the new generation; later Observe calls use that generation to tell this wait
    /// from older or newer users of the same slot.
    /// </summary>
    internal PreviewExternalImageWaitTicket Begin(long startedTimestamp)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startedTimestamp);

        for (var slot = 0; slot < _operationWords.Length; slot++)
        {
            var current = Volatile.Read(in _operationWords[slot]);
            if ((current & OperationStateMask) != OperationStateFree)
            {
                continue;
            }

            var previous = current >> OperationStateBits;
            // A slot last used by generation 7 starts generation 8; after the cap it restarts at
            // 1.
            var generation = previous == MaximumOperationGeneration ? 1 : previous + 1;
            var initializing = CreateOperationWord(generation, OperationStateInitializing);
            // Losing this race means another Begin took the slot, so the scan moves on to the next
            // slot instead of retrying this one.
            if (Interlocked.CompareExchange(ref _operationWords[slot], initializing, current) != current)
            {
                continue;
            }

            // The operation becomes reachable only when this generation-stamped
            // active word is published after every timestamp and counter store.
            Volatile.Write(ref _startedTimestamps[slot], startedTimestamp);
            var activeCount = Interlocked.Increment(ref _activePresentCount);
            ObserveHighWatermark(activeCount);
            Interlocked.Increment(ref _startedCount);
            Volatile.Write(ref _operationWords[slot], CreateOperationWord(generation, OperationStateActive));
            return new PreviewExternalImageWaitTicket(slot, generation);
        }

        // Reached only when every slot was seen non-free during the scan.
        throw new InvalidOperationException(
            "Preview external-image wait telemetry capacity was exhausted.");
    }

    /// <summary>
    /// Pending returns PendingWithinBudget, DeadlineExceeded the first time the elapsed time
    /// reaches the deadline, or DeadlineStillActive after that. Succeeded, Faulted or Canceled
    /// release the slot and return Completed or CompletedAfterDeadline. A ticket whose generation
    /// no longer owns the slot gets StaleGeneration, and one whose wait was already released gets
    /// AlreadyCompleted.
    /// </summary>
    internal PreviewExternalImageWaitObservation Observe(
        PreviewExternalImageWaitTicket ticket,
        PreviewExternalImageWaitCompletion completion,
        long observedTimestamp)
    {
        if (completion is not (PreviewExternalImageWaitCompletion.Pending
            or PreviewExternalImageWaitCompletion.Succeeded
            or PreviewExternalImageWaitCompletion.Faulted
            or PreviewExternalImageWaitCompletion.Canceled))
        {
            throw new ArgumentOutOfRangeException(nameof(completion), completion,
                "Unknown preview external-image completion.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(observedTimestamp);

        // The unsigned compare also rejects negative slots; generation 0 is the never-used value,
        // which Begin never hands out.
        if ((uint)ticket.Slot >= (uint)_operationWords.Length || ticket.Generation <= 0)
        {
            return PreviewExternalImageWaitObservation.StaleGeneration;
        }

        var wait = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(in _operationWords[ticket.Slot]);
            // A mismatch means a later Begin reused the slot, or this generation never held it.
            if (current >> OperationStateBits != ticket.Generation)
            {
                return PreviewExternalImageWaitObservation.StaleGeneration;
            }

            var state = (int)(current & OperationStateMask);
            // Another thread is midway through a transition on this same generation; spinning
            // until it publishes a resting state lets that state decide the answer.
            if (state is OperationStateInitializing or OperationStateClaimed or OperationStateDeadlineInitializing)
            {
                wait.SpinOnce();
                continue;
            }

            if (state == OperationStateFree)
            {
                // Same generation but Free means a completion already released this wait, so a
                // repeated completion changes no counter.
                return PreviewExternalImageWaitObservation.AlreadyCompleted;
            }

            var startedTimestamp = Volatile.Read(in _startedTimestamps[ticket.Slot]);
            // Clamped at zero so an observation earlier than the start counts as no elapsed time.
            var elapsedTicks = Math.Max(0, observedTimestamp - startedTimestamp);
            if (completion == PreviewExternalImageWaitCompletion.Pending)
            {
                if (state == OperationStateDeadlineExceeded)
                {
                    return PreviewExternalImageWaitObservation.DeadlineStillActive;
                }

                // With a 10,000,000 Hz clock and a 2,000,000-tick (200 ms) deadline, a wait
                // started at 5,000,000 and observed at 6,500,000 has 1,500,000 ticks elapsed and
                // stays within budget; observed at 7,000,000 it reaches the deadline.
                if (_deadlineStopwatchTicks == 0 || elapsedTicks < _deadlineStopwatchTicks)
                {
                    return PreviewExternalImageWaitObservation.PendingWithinBudget;
                }

                var deadlineClaim = CreateOperationWord(ticket.Generation, OperationStateDeadlineInitializing);
                // Only the thread winning this exchange counts the expiry, so concurrent sweeps
                // record one deadline event per wait; a loser rereads the word and then gets
                // DeadlineStillActive.
                if (Interlocked.CompareExchange(ref _operationWords[ticket.Slot], deadlineClaim, current) != current)
                {
                    continue;
                }

                Interlocked.Increment(ref _deadlineExceededCount);
                Interlocked.Increment(ref _activeDeadlineExceededCount);
                Volatile.Write(ref _operationWords[ticket.Slot],
                    CreateOperationWord(ticket.Generation, OperationStateDeadlineExceeded));
                return PreviewExternalImageWaitObservation.DeadlineExceeded;
            }

            // Captured before the claim so completion can decrement the active-deadline gauge and
            // count a completion after deadline.
            var previouslyExceededDeadline = state == OperationStateDeadlineExceeded;

            // Duration samples and counters are finalized while the slot is
            // still claimed. The store inside CompleteClaimedOperation then
            // makes every contributing memory and timestamp write visible with
            // the one release that returns this generation to the free pool.
            var claimed = CreateOperationWord(ticket.Generation, OperationStateClaimed);
            // If the word moved, for example to DeadlineExceeded by a sweep, the loop rereads it
            // so the completion is classed against the newer state.
            if (Interlocked.CompareExchange(ref _operationWords[ticket.Slot], claimed, current) != current)
            {
                continue;
            }

            CompleteClaimedOperation(ticket, completion, elapsedTicks, previouslyExceededDeadline);
            return previouslyExceededDeadline
                ? PreviewExternalImageWaitObservation.CompletedAfterDeadline
                : PreviewExternalImageWaitObservation.Completed;
        }
    }

    /// <summary>
    /// Runs a deadline sweep first so waits past the deadline are counted before reporting, then
    /// finds the oldest wait still holding a slot. Each counter is read on its own, so the fields
    /// are not all taken at one instant.
    /// </summary>
    internal PreviewExternalImageWaitTelemetrySnapshot Snapshot(long observedTimestamp)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(observedTimestamp);
        ObserveDeadlines(observedTimestamp);

        var oldestElapsedTicks = 0L;
        for (var slot = 0; slot < _operationWords.Length; slot++)
        {
            var firstWord = Volatile.Read(in _operationWords[slot]);
            var state = (int)(firstWord & OperationStateMask);
            if (state is not (OperationStateActive or OperationStateDeadlineExceeded))
            {
                continue;
            }

            var startedTimestamp = Volatile.Read(in _startedTimestamps[slot]);
            // Rereading the word after the timestamp confirms the timestamp belongs to the same
            // generation and state; a completion, reuse or deadline transition in between skips
            // the slot for this snapshot.
            var secondWord = Volatile.Read(in _operationWords[slot]);
            if (firstWord != secondWord)
            {
                continue;
            }

            var elapsedTicks = Math.Max(0, observedTimestamp - startedTimestamp);
            oldestElapsedTicks = Math.Max(oldestElapsedTicks, elapsedTicks);
        }

        var duration = _duration.Snapshot();
        return new PreviewExternalImageWaitTelemetrySnapshot(
            _deadlineStopwatchTicks != 0,
            ToMilliseconds(_deadlineStopwatchTicks),
            Interlocked.Read(in _startedCount),
            Interlocked.Read(in _completedCount),
            Interlocked.Read(in _succeededCount),
            Interlocked.Read(in _faultedCount),
            Interlocked.Read(in _canceledCount),
            Interlocked.Read(in _deadlineExceededCount),
            Interlocked.Read(in _completedAfterDeadlineCount),
            Volatile.Read(in _activePresentCount),
            Volatile.Read(in _activeDeadlineExceededCount),
            Volatile.Read(in _activePresentHighWatermark),
            ToMilliseconds(oldestElapsedTicks),
            duration.Samples,
            duration.AverageMilliseconds,
            duration.P50Milliseconds,
            duration.P95Milliseconds,
            duration.P99Milliseconds,
            duration.MaxMilliseconds);
    }

    /// <summary>
    /// Does nothing when deadlines are off. Otherwise each slot seen Active is passed to Observe as
    /// Pending, which moves it to DeadlineExceeded if it has run too long; the results are
    /// discarded, and a slot that changed after the read comes back stale or already completed.
    /// </summary>
    internal void ObserveDeadlines(long observedTimestamp)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(observedTimestamp);
        if (_deadlineStopwatchTicks == 0)
        {
            return;
        }

        for (var slot = 0; slot < _operationWords.Length; slot++)
        {
            var current = Volatile.Read(in _operationWords[slot]);
            if ((current & OperationStateMask) != OperationStateActive)
            {
                continue;
            }

            var generation = current >> OperationStateBits;
            Observe(new PreviewExternalImageWaitTicket(slot, generation),
                PreviewExternalImageWaitCompletion.Pending, observedTimestamp);
        }
    }

    /// <summary>
    /// Runs only while the caller holds the slot in the Claimed state, so no other thread can move
    /// it. The gauges are decremented first; on underflow they are restored, the slot goes back to
    /// its earlier resting state and an exception is thrown. Otherwise the duration and totals are
    /// recorded and the word is set Free.
    /// </summary>
    private void CompleteClaimedOperation(
        PreviewExternalImageWaitTicket ticket,
        PreviewExternalImageWaitCompletion completion,
        long elapsedTicks,
        bool completedAfterDeadline)
    {
        var remainingPresents = Interlocked.Decrement(ref _activePresentCount);
        if (remainingPresents < 0)
        {
            // Never let an uninitialized claimed slot become visible; only this
            // thread can repair its active-present counter.
            Interlocked.Increment(ref _activePresentCount);
            ref var slot = ref _operationWords[ticket.Slot];
            Volatile.Write(ref slot, CreateOperationWord(ticket.Generation,
                completedAfterDeadline ? OperationStateDeadlineExceeded : OperationStateActive));
            throw new InvalidOperationException(
                "Preview external-image active present count underflow.");
        }

        if (completedAfterDeadline)
        {
            var remainingExceededDeadlines = Interlocked.Decrement(ref _activeDeadlineExceededCount);
            if (remainingExceededDeadlines < 0)
            {
                Interlocked.Increment(ref _activeDeadlineExceededCount);
                // This thread owns the claimed slot, so only it can undo the
                // already-published active-present decrement above.
                Interlocked.Increment(ref _activePresentCount);
                Volatile.Write(ref _operationWords[ticket.Slot],
                    CreateOperationWord(ticket.Generation, OperationStateDeadlineExceeded));
                throw new InvalidOperationException(
                    "Preview external-image active deadline count underflow.");
            }
        }

        _duration.Record(elapsedTicks);
        Interlocked.Increment(ref _completedCount);
        switch (completion)
        {
            case PreviewExternalImageWaitCompletion.Succeeded:
                Interlocked.Increment(ref _succeededCount);
                break;
            case PreviewExternalImageWaitCompletion.Faulted:
                Interlocked.Increment(ref _faultedCount);
                break;
            case PreviewExternalImageWaitCompletion.Canceled:
                Interlocked.Increment(ref _canceledCount);
                break;
            default:
                throw new InvalidOperationException(
                    "A pending preview wait cannot complete ownership.");
        }

        if (completedAfterDeadline)
        {
            Interlocked.Increment(ref _completedAfterDeadlineCount);
        }

        // Keeping the same generation makes late tickets read AlreadyCompleted until the next
        // Begin bumps it.
        Volatile.Write(ref _operationWords[ticket.Slot], CreateOperationWord(ticket.Generation, OperationStateFree));
    }

    /// <summary>
    /// Raises the watermark with a compare-exchange loop: with a watermark of 3 and a current of 5
    /// it writes 5, but if another thread wrote 6 first the exchange returns 6 and the loop stops
    /// because 5 is not larger.
    /// </summary>
    private void ObserveHighWatermark(int current)
    {
        var observed = Volatile.Read(in _activePresentHighWatermark);
        while (current > observed)
        {
            var exchanged = Interlocked.CompareExchange(
                ref _activePresentHighWatermark, current, observed);
            if (exchanged == observed)
            {
                break;
            }

            observed = exchanged;
        }
    }

    /// <summary>
    /// 2,000,000 ticks at 10,000,000 Hz gives 200 ms.
    /// </summary>
    private double ToMilliseconds(long stopwatchTicks) =>
        stopwatchTicks * 1000d / _timestampFrequency;

    /// <summary>
    /// Generation goes in the high bits and state in the low three: generation 5 with Active (2)
    /// gives 5 &lt;&lt; 3 | 2 = 42, and 42 &gt;&gt; 3 = 5 and 42 &amp; 7 = 2 read it back.
    /// </summary>
    private static long CreateOperationWord(long generation, int state) =>
        (generation << OperationStateBits) | (uint)state;
}
