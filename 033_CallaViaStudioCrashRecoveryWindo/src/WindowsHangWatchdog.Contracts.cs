/*
 * Declares the hang watchdog's vocabulary. There is a result for each pulse, an evaluation
 * outcome, and a Disabled/Armed/Claimed state. A clock reads time in 100-nanosecond ticks, and the
 * shared-state interface arms, pulses, disarms, claims and refreshes suppression, with timestamps
 * passed in those same ticks.
 */
using System.Runtime.Versioning;

namespace CallaVia.Studio.CrashRecovery.Windows;

public enum HangWatchdogPulseResult
{
    Published,
    EvidenceAlreadyCaptured,
    NotArmed,
    ShuttingDown,
    HandlerUnavailable,
    /// <summary>
    /// NotInstalled has the same underlying value as HandlerUnavailable, so the two cannot be told
    /// apart at runtime.
    /// </summary>
    NotInstalled = HandlerUnavailable
}

internal enum HangWatchdogEvaluation
{
    NotArmed,
    Healthy,
    DebuggerSuppressed,
    ClockRebased,
    Claimed,
    InvalidConfiguration
}

internal enum HangWatchdogState
{
    Disabled,
    Armed,
    Claimed
}

internal interface IHangWatchdogClock
{
    long GetTimestamp100Nanoseconds();
}

internal interface IHangWatchdogSharedState
{
    HangWatchdogSnapshot Read();

    void Arm(int timeoutMilliseconds, long heartbeatTicks100Nanoseconds, uint uiThreadId);

    bool TryPulse(long heartbeatTicks100Nanoseconds, uint uiThreadId);

    void Disarm();

    bool TryClaim();

    bool TryRefreshSuppressed(long heartbeatTicks100Nanoseconds);
}
