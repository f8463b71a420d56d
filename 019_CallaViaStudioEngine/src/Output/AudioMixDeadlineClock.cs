/*
 * Defines a clock that reports elapsed ticks and waits for a given number of ticks. The
 * Stopwatch-based version starts counting when it is constructed and sleeps on the cancellation
 * token's wait handle, so a cancel ends the sleep early.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CallaVia.Studio.Engine.Output;

internal abstract class AudioMixDeadlineClock
{
    internal abstract long ElapsedTicks { get; }

    internal abstract void Wait(
        long remainingStopwatchTicks,
        CancellationToken cancellationToken);
}

internal sealed class StopwatchAudioMixDeadlineClock : AudioMixDeadlineClock
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    internal override long ElapsedTicks => _clock.ElapsedTicks;

    internal override void Wait(long remainingStopwatchTicks, CancellationToken cancellationToken)
    {
        // Int128 keeps the multiply by 1,000 from overflowing. The result truncates, so with a
        // frequency of 10,000,000, a wait of 9,999 ticks gives 0 ms and falls through to
        // Thread.Yield.
        var remainingMilliseconds =
            (long)((Int128)remainingStopwatchTicks * 1_000 / Stopwatch.Frequency);
        if (remainingMilliseconds > 0)
            cancellationToken.WaitHandle.WaitOne((int)Math.Min(remainingMilliseconds, int.MaxValue));
        else
            Thread.Yield();
    }
}
