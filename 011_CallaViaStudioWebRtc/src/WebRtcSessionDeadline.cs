/*
 * Tracks how much of a validity span is used by reading a TimeProvider's monotonic timestamp and
 * UTC clock under one lock. Each Remaining read merges both clocks into an elapsed high-water mark
 * that never decreases. When UTC steps backward, both clock origins are rebased. RestrictTo can
 * only shorten the span.
 */
namespace CallaVia.Studio.WebRtc;

/// <summary>
/// Delegated authentication lifetime whose remaining validity excludes pause intervals.
/// Forward clock movement observes the pause; backward movement cannot resurrect elapsed validity.
/// </summary>
public sealed class WebRtcSessionDeadline
{
    private readonly Lock _clockGate = new();
    /// <summary>
    /// Only lowered, by RestrictTo, and never below _observedElapsedTicks, so Remaining never goes
    /// negative.
    /// </summary>
    private TimeSpan _validFor;
    private long _epochTimestamp;
    private DateTimeOffset _epochUtc;
    private DateTimeOffset _lastUtc;
    /// <summary>
    /// Elapsed validity carried over from before the latest rebase.
    /// </summary>
    private long _elapsedBeforeEpochTicks;
    private long _observedElapsedTicks;
    /// <summary>
    /// Largest amount UTC has run ahead of the monotonic clock since the epoch; zeroed on rebase.
    /// </summary>
    private long _monotonicAdjustmentTicks;

    public WebRtcSessionDeadline(TimeSpan validFor, TimeProvider? clock = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(validFor, TimeSpan.Zero);
        Clock = clock ?? TimeProvider.System;
        _validFor = validFor;
        _epochTimestamp = Clock.GetTimestamp();
        _epochUtc = _lastUtc = Clock.GetUtcNow();
    }

    private WebRtcSessionDeadline(TimeSpan validFor, long startedAt, DateTimeOffset startedUtc, TimeProvider clock)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(validFor, TimeSpan.Zero);
        Clock = clock;
        _validFor = validFor;
        _epochTimestamp = startedAt;
        _epochUtc = _lastUtc = startedUtc;
    }

    /// <summary>
    /// Starts the span at a timestamp and UTC instant captured earlier, so time since the request
    /// already counts against validity.
    /// </summary>
    public static WebRtcSessionDeadline FromRequest(TimeSpan validFor, long requestedAt, DateTimeOffset requestedUtc, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return new WebRtcSessionDeadline(validFor, requestedAt, requestedUtc, clock);
    }

    internal TimeProvider Clock { get; }

    /// <summary>One-way narrowing for a caller that must not observe a longer value lazily.</summary>
    internal void RestrictTo(WebRtcSessionDeadline observed)
    {
        if (ReferenceEquals(this, observed)) {
            return;
        }
        long lockedElapsed, lockedValidForTicks, observedValidForTicks, fixedValidForTicks;
        using (_clockGate.EnterScope()) {
            _ = Remaining;
            lockedElapsed = _observedElapsedTicks;
            lockedValidForTicks = _validFor.Ticks;
        }
        // Read outside this instance's lock so the two instances' locks are never held together.
        observedValidForTicks = observed.Remaining.Ticks;
        // Example: validFor 60s, elapsed 20s, other deadline has 10s left, so this is 20s +
        // min(40s, 10s) = 30s, leaving 10s.
        fixedValidForTicks = lockedElapsed + Math.Min(lockedValidForTicks - lockedElapsed, observedValidForTicks);
        using (_clockGate.EnterScope()) {
            _ = Remaining;
            // Refreshed again since time passed while unlocked; validFor never rises and never
            // drops below what has already elapsed.
            _validFor = TimeSpan.FromTicks(Math.Min(_validFor.Ticks, Math.Max(_observedElapsedTicks, fixedValidForTicks)));
        }
    }

    public TimeSpan Remaining
    {
        get
        {
            using var gateScope = _clockGate.EnterScope();
            // Once fully elapsed the state is final, so the clocks are no longer read.
            if (_observedElapsedTicks == _validFor.Ticks)
            {
                return TimeSpan.Zero;
            }

            var utcNow = Clock.GetUtcNow();
            var timestamp = Clock.GetTimestamp();
            var remainingTicks = _validFor.Ticks - _elapsedBeforeEpochTicks;
            var monotonicElapsed = Math.Clamp(Clock.GetElapsedTime(_epochTimestamp, timestamp).Ticks, 0L, remainingTicks);
            var wallElapsed = Math.Clamp((utcNow - _epochUtc).Ticks, 0L, remainingTicks);
            // Example: validFor 60s, monotonic 10s, UTC 25s since epoch, so the adjustment is 15s,
            // effective elapsed is 25s and 35s remain.
            _monotonicAdjustmentTicks = Math.Max(_monotonicAdjustmentTicks, wallElapsed - monotonicElapsed);
            // Expire as soon as either clock has observed the deadline. Use the largest known
            // monotonic/UTC offset only while preventing deterministic backward manipulation
            // from extending absolute validity.
            var effectiveElapsed = monotonicElapsed >= remainingTicks - _monotonicAdjustmentTicks
                ? remainingTicks
                : monotonicElapsed + _monotonicAdjustmentTicks;
            _observedElapsedTicks = Math.Max(_observedElapsedTicks, _elapsedBeforeEpochTicks + effectiveElapsed);

            // Continuing the example: monotonic 12s and UTC 5s keeps the 15s adjustment and gives
            // 27s elapsed, which becomes the new base.
            if (utcNow < _lastUtc)
            {
                // Only the resulting pause is attributable to the gap; elapsed validity is preserved.
                _epochTimestamp = timestamp;
                _epochUtc = utcNow;
                _elapsedBeforeEpochTicks = _observedElapsedTicks;
                _monotonicAdjustmentTicks = 0;
            }

            _lastUtc = utcNow;
            return TimeSpan.FromTicks(_validFor.Ticks - _observedElapsedTicks);
        }
    }
}
