/*
 * Works out when each fixed-size audio mix tick is due. Tick N is due N * framesPerTick /
 * sampleRate seconds after the clock starts. The due time is given either as an absolute
 * nanosecond timestamp or as the Stopwatch ticks still remaining, and WaitUntilNextDeadline uses
 * the remaining ticks to block until the next tick is due.
 */
namespace CallaVia.Studio.Engine.Output;

internal static class AudioMixDeadlinePolicy
{
    internal static long GetTickTimestampNs(
        long epochTimestampNs,
        long completedTickCount,
        int sampleRate,
        int framesPerTick)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(epochTimestampNs);
        ArgumentOutOfRangeException.ThrowIfNegative(completedTickCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerTick);

        // Multiplying before dividing, in Int128, keeps full precision. For example, epoch
        // 1,000,000,000 plus 10 ticks of 480 frames at 48,000 Hz (100 ms) gives 1,100,000,000 ns.
        var timestampNs =
            (Int128)epochTimestampNs +
            (Int128)completedTickCount * framesPerTick * 1_000_000_000 / sampleRate;
        if (timestampNs > long.MaxValue)
            throw new OverflowException("Audio mix timestamp exceeds the Int64 nanosecond range.");

        return (long)timestampNs;
    }

    internal static void WaitUntilNextDeadline(
        AudioMixDeadlineClock deadlineClock,
        long completedTickCount,
        int sampleRate,
        int framesPerTick,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deadlineClock);

        // The loop re-checks after each wait because Wait may return early, for example after a
        // truncated sleep or a yield. A cancelled token exits the loop before the deadline.
        while (!cancellationToken.IsCancellationRequested)
        {
            var remainingStopwatchTicks = GetRemainingStopwatchTicks(
                completedTickCount,
                deadlineClock.ElapsedTicks,
                System.Diagnostics.Stopwatch.Frequency,
                sampleRate,
                framesPerTick);
            if (remainingStopwatchTicks == 0)
                return;

            deadlineClock.Wait(remainingStopwatchTicks, cancellationToken);
        }
    }

    internal static long GetRemainingStopwatchTicks(
        long completedTickCount,
        long elapsedStopwatchTicks,
        long stopwatchFrequency,
        int sampleRate,
        int framesPerTick)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(completedTickCount);
        ArgumentOutOfRangeException.ThrowIfNegative(elapsedStopwatchTicks);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stopwatchFrequency);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerTick);

        var remainingStopwatchTicks =
            (Int128)completedTickCount * framesPerTick * stopwatchFrequency / sampleRate -
            elapsedStopwatchTicks;
        // A due or past-due deadline is clamped to 0, which ends the wait loop. For example, 3
        // ticks * 480 * 10,000,000 / 48,000 = 300,000 ticks, minus 250,000 elapsed, leaves 50,000.
        if (remainingStopwatchTicks <= 0)
            return 0;

        if (remainingStopwatchTicks > long.MaxValue)
            throw new OverflowException("Audio mix deadline exceeds the Stopwatch tick range.");

        return (long)remainingStopwatchTicks;
    }
}
