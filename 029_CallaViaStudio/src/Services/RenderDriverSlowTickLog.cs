/*
 * Rate-limits slow-frame logging: each observed frame over 33 ms is counted and the slowest is
 * kept, and a summary is released at most once per interval. Reset clears all of it, so the next
 * slow frame reports at once.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

internal readonly record struct RenderDriverSlowTickSummary(long Count, RenderDriverFrameTiming Worst);

internal sealed class RenderDriverSlowTickLog
{
    private readonly long _intervalNanoseconds;
    private long _lastLogNanoseconds;
    private bool _hasLogged;
    private long _count;
    private RenderDriverFrameTiming _worst;

    internal RenderDriverSlowTickLog(long intervalNanoseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(intervalNanoseconds);
        _intervalNanoseconds = intervalNanoseconds;
    }

    /// <summary>
    /// Any frame can flush a pending summary. With a 1-second interval, a slow frame at 5.0 s
    /// reports once; one at 5.5 s is held; another at 6.1 s reports count 2.
    /// </summary>
    internal bool Observe(
        in RenderDriverFrameTiming timing,
        long timestampNanoseconds,
        out RenderDriverSlowTickSummary summary)
    {
        summary = default;

        // Maintain exact suppressed cardinalities under a heavy burst. A delayed interval therefore
        // reports its true slow-frame count and the worst timing seen in that interval.
        if (timing.TotalMilliseconds > 33d)
        {
            if (_count == 0 || timing.TotalMilliseconds > _worst.TotalMilliseconds)
                _worst = timing;
            if (_count < long.MaxValue) _count++;
        }

        // A timestamp earlier than the last report counts as elapsed, so a pending summary is
        // released rather than held back.
        if (_count == 0 ||
            (_hasLogged &&
             timestampNanoseconds >= _lastLogNanoseconds &&
             timestampNanoseconds - _lastLogNanoseconds < _intervalNanoseconds))
            return false;

        summary = new RenderDriverSlowTickSummary(_count, _worst);
        _count = 0;
        _worst = default;
        _hasLogged = true;
        _lastLogNanoseconds = timestampNanoseconds;
        return true;
    }

    /// <summary>
    /// Clearing _hasLogged means the next slow frame reports immediately, regardless of timestamp.
    /// </summary>
    internal void Reset()
    {
        _lastLogNanoseconds = 0;
        _hasLogged = false;
        _count = 0;
        _worst = default;
    }
}
