/*
 * Turns frame callbacks and watchdog ticks into edge notices and reconnect decisions. OnCallback
 * refreshes the last-frame time and reports NoSignal or Restored only on a change. Once frames are
 * older than StallTimeoutMs and the backoff deadline has passed, OnWatchdogTick latches a stall
 * and counts an attempt. Attempts clear only after HealthyStreakCallbacks consecutive callbacks.
 */
using System.Threading;

namespace CallaVia.Studio.Camera.Windows;

internal enum CaptureHealthNotice
{
    None,
    NoSignal,
    Restored,
}

internal enum CaptureWatchdogAction
{
    None,
    Reconnect,
    GiveUp,
}

/// <summary>
/// Failure state machine shared by both DeckLink backends. One instance per
/// device.
/// <para>
/// Transport faults and absent signal share one recovery loop. The camera
/// cannot distinguish a replugged cable from a momentary dropout, and both
/// are answered by the same close-and-reselect attempt. The budget is not
/// reset on silence alone, so a device that accepts open and then stays
/// silent terminates as failed instead of hanging forever.
/// </para>
/// </summary>
internal sealed class CaptureHealth
{
    /// <summary>
    /// A source at 29.97/30 fps emits a frame every ~33 ms, so two silent
    /// seconds mean the signal is gone.
    /// </summary>
    public const long StallTimeoutMs = 2000;

    /// <summary>
    /// Reconnects attempted before giving up. At the capped interval this
    /// bounds the loop to a few minutes, after which the slot reads
    /// absent until the user acts.
    /// </summary>
    public const int MaxReconnectAttempts = 20;

    /// <summary>
    /// Consecutive delivered frames required to close the current outage. The
    /// callback thread alone proves direct-frame delivery; preview reopen does
    /// not prove that the source signal or reader resource has recovered.
    /// </summary>
    public const int HealthyStreakCallbacks = 30;

    /// <summary>
    /// Example: attempt 3 gives 1000 &lt;&lt; 2 = 4000, and attempt 5 gives 16000, which is capped
    /// to 8000. The clamp bounds the shift at 20 and maps attempts below 1 to 1000.
    /// </summary>
    private const long MaxBackoffMs = 8_000;

    /// <summary>
    /// Reconnect interval after the given 1-based attempt: 1, 2, 4, 8, 8 s.
    /// </summary>
    public static long BackoffMs(int attempt) =>
        Math.Min(MaxBackoffMs, 1_000L << Math.Clamp(attempt - 1, 0, MaxReconnectAttempts));

    /// <summary>
    /// Tick values are compared directly with millisecond constants, so the code treats them as
    /// milliseconds.
    /// </summary>
    private long _lastCallbackTicks;
    private long _nextReconnectTicks;
    private int _attempt;
    private int _stalled;
    private int _gaveUp;
    private int _streak;
    /// <summary>
    /// -1 means no callback since Reset. A first callback without input reports NoSignal; one with
    /// input reports None unless a stall is latched.
    /// </summary>
    private int _signal = -1;

    public int ReconnectAttempt => Volatile.Read(ref _attempt);
    public bool HasGivenUp => Volatile.Read(ref _gaveUp) != 0;

    public void Reset(long nowTicks, int reconnectAttempt = 0)
    {
        Volatile.Write(ref _lastCallbackTicks, nowTicks);
        // A nonzero reconnectAttempt resumes mid-outage: the stall is latched and the next
        // reconnect is set one backoff ahead.
        Volatile.Write(ref _nextReconnectTicks,
            reconnectAttempt > 0 ? nowTicks + BackoffMs(reconnectAttempt) : 0L);
        Volatile.Write(ref _attempt, reconnectAttempt);
        Volatile.Write(ref _stalled, reconnectAttempt > 0 ? 1 : 0);
        Volatile.Write(ref _gaveUp, 0);
        _streak = 0;
        _signal = -1;
    }

    /// <summary>
    /// A reopen completed. The stall clock restarts and the healthy streak
    /// restarts, while the outage stays latched until enough frames arrive.
    /// </summary>
    public void OnReopened(long nowTicks)
    {
        Volatile.Write(ref _lastCallbackTicks, nowTicks);
        _streak = 0;
    }

    /// <summary>
    /// Exchange latch: a <see cref="CaptureHealthNotice"/> is handed
    /// to the presenter exactly once per edge.
    /// </summary>
    public CaptureHealthNotice OnCallback(bool hasInput, long nowTicks)
    {
        Volatile.Write(ref _lastCallbackTicks, nowTicks);
        // Consuming the latch makes the recovery edge fire once, however many ticks set it.
        bool hadStalled = Interlocked.Exchange(ref _stalled, 0) != 0;
        if (hadStalled) _streak = 0;
        if (Volatile.Read(ref _attempt) != 0 &&
            ++_streak >= HealthyStreakCallbacks)
        {
            Interlocked.Exchange(ref _attempt, 0);
            Volatile.Write(ref _nextReconnectTicks, 0L);
            _streak = 0;
        }
        int hadSignal = _signal;
        _signal = hasInput ? 1 : 0;

        // The bookkeeping above still runs, but no notice is reported after giving up.
        if (HasGivenUp) return CaptureHealthNotice.None;
        // Example: after a stall, a callback with input gives Restored. A later callback without
        // input gives NoSignal once, then None until input returns.
        if (!hasInput) return (hadSignal != 0 | hadStalled) ? CaptureHealthNotice.NoSignal : CaptureHealthNotice.None;
        return (hadSignal == 0 | hadStalled) ? CaptureHealthNotice.Restored : CaptureHealthNotice.None;
    }

    public CaptureWatchdogAction OnWatchdogTick(long nowTicks, out int attempt)
    {
        attempt = Volatile.Read(ref _attempt);
        if (HasGivenUp) return CaptureWatchdogAction.None;
        if (nowTicks - Volatile.Read(ref _lastCallbackTicks) < StallTimeoutMs)
            return CaptureWatchdogAction.None;
        // A zero deadline means no reconnect is scheduled, so only the stall timeout gates the
        // action.
        if (nowTicks < Volatile.Read(ref _nextReconnectTicks))
            return CaptureWatchdogAction.None;

        Volatile.Write(ref _stalled, 1);
        attempt = Interlocked.Increment(ref _attempt);
        Volatile.Write(ref _nextReconnectTicks, nowTicks + BackoffMs(attempt));
        // Attempt 21 sets the give-up latch, and later ticks return None until Reset.
        if (attempt <= MaxReconnectAttempts) return CaptureWatchdogAction.Reconnect;
        Volatile.Write(ref _gaveUp, 1);
        return CaptureWatchdogAction.GiveUp;
    }
}
