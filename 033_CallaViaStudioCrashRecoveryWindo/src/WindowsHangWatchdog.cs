/*
 * Runs a hang watchdog over the shared block. The watched thread arms it and pulses a timestamp,
 * and an evaluator compares the clock with the last heartbeat and claims the hang once the timeout
 * has passed. The state word goes from Disabled to Armed in Arm, and from Armed to Claimed only
 * through TryClaim's compare-exchange; nothing here moves it out of Claimed. Timestamps are
 * unbiased interrupt time in 100 ns units, so the heartbeat and the evaluator must read the same
 * clock. Both sides reach the block only through IHangWatchdogSharedState.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.CrashRecovery.Windows;

/// <summary>
/// Read fills these fields with separate volatile reads, state first, so they are not captured as
/// one atomic unit.
/// </summary>
internal readonly record struct HangWatchdogSnapshot(
    HangWatchdogState State,
    int TimeoutMilliseconds,
    long HeartbeatTicks100Nanoseconds,
    uint UiThreadId);

/// <summary>
/// Reads and writes the hang fields in place through a raw pointer it does not own; the pointer
/// must cover the whole layout and outlive this object.
/// </summary>
internal sealed class SharedMemoryHangWatchdogState : IHangWatchdogSharedState
{
    private readonly unsafe byte* _pointer;

    internal unsafe SharedMemoryHangWatchdogState(byte* pointer)
    {
        if (pointer == null)
        {
            throw new ArgumentNullException(nameof(pointer));
        }

        _pointer = pointer;
    }

    /// <summary>
    /// Returning a ref lets Volatile and Interlocked act directly on the shared memory rather than
    /// on a copy.
    /// </summary>
    private unsafe ref int StateField => ref *(int*)(_pointer + NativeCrashIpcLayout.HangStateOffset);

    private unsafe ref long HeartbeatField => ref *(long*)(_pointer + NativeCrashIpcLayout.HangHeartbeatTicksOffset);

    public unsafe HangWatchdogSnapshot Read()
    {
        var state = (HangWatchdogState)Volatile.Read(ref StateField);
        return new HangWatchdogSnapshot(
            state,
            Volatile.Read(ref *(int*)(_pointer + NativeCrashIpcLayout.HangTimeoutMillisecondsOffset)),
            Volatile.Read(ref HeartbeatField),
            Volatile.Read(ref *(uint*)(_pointer + NativeCrashIpcLayout.HangUiThreadIdOffset)));
    }

    public unsafe void Arm(int timeoutMilliseconds, long heartbeatTicks100Nanoseconds, uint uiThreadId)
    {
        // Re-arming drops to Disabled while the fields change, so the evaluator never pairs a new
        // timeout with an old heartbeat. A claimed hang stays claimed for the rest of the run.
        if (Interlocked.CompareExchange(ref StateField, (int)HangWatchdogState.Disabled, (int)HangWatchdogState.Armed)
            == (int)HangWatchdogState.Claimed)
        {
            return;
        }

        Volatile.Write(ref *(int*)(_pointer + NativeCrashIpcLayout.HangTimeoutMillisecondsOffset), timeoutMilliseconds);
        Volatile.Write(ref HeartbeatField, heartbeatTicks100Nanoseconds);
        Volatile.Write(ref *(uint*)(_pointer + NativeCrashIpcLayout.HangUiThreadIdOffset), uiThreadId);
        // This arms only if the state is still Disabled, which covers both a first arm and a
        // re-arm that passed through Disabled.
        Interlocked.CompareExchange(ref StateField, (int)HangWatchdogState.Armed, (int)HangWatchdogState.Disabled);
    }

    public unsafe bool TryPulse(long heartbeatTicks100Nanoseconds, uint uiThreadId)
    {
        // When the state is Disabled or Claimed nothing is written, and Pulse reads the state to
        // tell those two cases apart.
        if (Volatile.Read(ref StateField) != (int)HangWatchdogState.Armed)
        {
            return false;
        }

        Volatile.Write(ref HeartbeatField, heartbeatTicks100Nanoseconds);
        Volatile.Write(ref *(uint*)(_pointer + NativeCrashIpcLayout.HangUiThreadIdOffset), uiThreadId);
        // A claim that raced the write wins: the pulse came too late.
        return Volatile.Read(ref StateField) == (int)HangWatchdogState.Armed;
    }

    /// <summary>
    /// Only an Armed state is disabled; a Claimed state is left as it is.
    /// </summary>
    public void Disarm() =>
        Interlocked.CompareExchange(ref StateField, (int)HangWatchdogState.Disabled, (int)HangWatchdogState.Armed);

    /// <summary>
    /// The compare-exchange lets exactly one caller win the move from Armed to Claimed.
    /// </summary>
    public bool TryClaim() =>
        Interlocked.CompareExchange(ref StateField, (int)HangWatchdogState.Claimed, (int)HangWatchdogState.Armed)
            == (int)HangWatchdogState.Armed;

    /// <summary>
    /// This moves the heartbeat to now without touching the thread ID, which restarts the timeout
    /// window; it returns false if the state has left Armed.
    /// </summary>
    public bool TryRefreshSuppressed(long heartbeatTicks100Nanoseconds)
    {
        if (Volatile.Read(ref StateField) != (int)HangWatchdogState.Armed)
        {
            return false;
        }

        Volatile.Write(ref HeartbeatField, heartbeatTicks100Nanoseconds);
        return Volatile.Read(ref StateField) == (int)HangWatchdogState.Armed;
    }
}

internal sealed partial class WindowsUnbiasedInterruptClock : IHangWatchdogClock
{
    public long GetTimestamp100Nanoseconds()
    {
        if (QueryUnbiasedInterruptTime(out var ticks) == 0)
        {
            throw new WindowsNativeCrashHandlerException(
                "hang_watchdog_clock_unavailable",
                "QueryUnbiasedInterruptTime failed.");
        }

        // The API returns a ulong, so values above long.MaxValue throw instead of wrapping
        // negative in the cast.
        if (ticks > long.MaxValue)
        {
            throw new WindowsNativeCrashHandlerException(
                "hang_watchdog_clock_overflow",
                $"QueryUnbiasedInterruptTime returned {ticks}.");
        }

        return (long)ticks;
    }

    [LibraryImport("kernel32.dll", SetLastError = true, EntryPoint = "QueryUnbiasedInterruptTime")]
    private static partial int QueryUnbiasedInterruptTime(out ulong unbiasedTime);
}

internal static partial class WindowsThreadIdentity
{
    /// <summary>
    /// This is the native Windows thread ID, not the managed thread ID.
    /// </summary>
    internal static uint GetCurrent() => GetCurrentThreadId();

    [LibraryImport("kernel32.dll", SetLastError = false)]
    private static partial uint GetCurrentThreadId();
}

/// <summary>
/// Used on the thread being watched to arm, pulse and disarm the shared state with its own clock
/// readings and thread ID.
/// </summary>
internal sealed class WindowsHangWatchdogHeartbeat
{
    private readonly IHangWatchdogSharedState _state;
    private readonly IHangWatchdogClock _clock;
    private readonly Func<uint> _currentThreadId;

    internal WindowsHangWatchdogHeartbeat(
        IHangWatchdogSharedState state,
        IHangWatchdogClock clock,
        Func<uint> currentThreadId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(currentThreadId);
        _state = state;
        _clock = clock;
        _currentThreadId = currentThreadId;
    }

    internal void Arm(TimeSpan timeout)
    {
        var milliseconds = timeout.TotalMilliseconds;
        // A 5 second timeout gives 5000 and passes, while 0.5 ms, NaN and infinity are rejected;
        // after this check the checked cast cannot overflow, and it truncates a value such as 1.7
        // ms to 1.
        if (!double.IsFinite(milliseconds) || milliseconds < 1 || milliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                timeout,
                "Timeout must fit a positive signed 32-bit millisecond value.");
        }

        _state.Arm(
            checked((int)milliseconds),
            _clock.GetTimestamp100Nanoseconds(),
            _currentThreadId());
    }

    internal HangWatchdogPulseResult Pulse()
    {
        var heartbeat = _state.TryPulse(_clock.GetTimestamp100Nanoseconds(), _currentThreadId());
        if (heartbeat)
        {
            return HangWatchdogPulseResult.Published;
        }

        // A failed pulse means either not armed or already claimed, and the state read here tells
        // which.
        return _state.Read().State == HangWatchdogState.Claimed
            ? HangWatchdogPulseResult.EvidenceAlreadyCaptured
            : HangWatchdogPulseResult.NotArmed;
    }

    internal void Disarm() => _state.Disarm();
}

/// <summary>
/// Run on the watcher side, it decides from one snapshot and the clock whether to leave the watched
/// thread alone, restart its window or claim a hang.
/// </summary>
internal sealed class HangWatchdogDeadlineEvaluator
{
    private const long TicksPerMillisecond = TimeSpan.TicksPerMillisecond;
    private readonly IHangWatchdogSharedState _state;
    private readonly IHangWatchdogClock _clock;

    internal HangWatchdogDeadlineEvaluator(
        IHangWatchdogSharedState state,
        IHangWatchdogClock clock)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(clock);
        _state = state;
        _clock = clock;
    }

    internal HangWatchdogEvaluation Evaluate(bool debuggerAttached)
    {
        var snapshot = _state.Read();
        if (snapshot.State != HangWatchdogState.Armed)
        {
            return HangWatchdogEvaluation.NotArmed;
        }

        var now = _clock.GetTimestamp100Nanoseconds();
        // A debugger check comes before the validity and deadline checks, so while a debugger is
        // attached the window keeps restarting and a claim never happens.
        if (debuggerAttached)
        {
            return _state.TryRefreshSuppressed(now)
                ? HangWatchdogEvaluation.DebuggerSuppressed
                : HangWatchdogEvaluation.NotArmed;
        }

        // Fields that cannot form a deadline are claimed at once, which stops further evaluation.
        if (snapshot.TimeoutMilliseconds <= 0 || snapshot.HeartbeatTicks100Nanoseconds < 0)
        {
            return _state.TryClaim()
                ? HangWatchdogEvaluation.InvalidConfiguration
                : HangWatchdogEvaluation.NotArmed;
        }

        // If the clock reads earlier than the stored heartbeat, the heartbeat is rebased to now
        // instead of computing a negative elapsed time.
        if (now < snapshot.HeartbeatTicks100Nanoseconds)
        {
            return _state.TryRefreshSuppressed(now)
                ? HangWatchdogEvaluation.ClockRebased
                : HangWatchdogEvaluation.NotArmed;
        }

        // For a timeout of 2000 ms the deadline is 20,000,000 ticks: with a heartbeat of
        // 100,000,000 and now at 115,000,000 the result is Healthy, and at 120,000,000 elapsed
        // equals the deadline and a claim is tried.
        var deadlineTicks = snapshot.TimeoutMilliseconds * TicksPerMillisecond;
        var elapsedTicks = now - snapshot.HeartbeatTicks100Nanoseconds;
        if (elapsedTicks < deadlineTicks)
        {
            return HangWatchdogEvaluation.Healthy;
        }

        // TryClaim fails if the state left Armed after the snapshot was read, for example through
        // Disarm or Arm, and then NotArmed is reported.
        return _state.TryClaim()
            ? HangWatchdogEvaluation.Claimed
            : HangWatchdogEvaluation.NotArmed;
    }
}
