namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Paces external begin-frames at a fixed rate on a timestamp clock. Frames keep their slots while
/// the loop is on time; a loop that fell a whole period behind restarts from the present instead of
/// sending a burst of frames to catch up.
/// </summary>
internal sealed class BrowserBeginFrameSchedule
{
    private readonly long _frequency;
    private readonly long _period;
    private long _nextFrame;

    internal BrowserBeginFrameSchedule(int fps, long startTimestamp, long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(frequency, 1);
        _frequency = frequency;
        _period = Math.Max(1, frequency / fps);
        _nextFrame = startTimestamp;
    }

    /// <summary>Records a frame sent at <paramref name="now"/> and returns the start of its slot.</summary>
    internal long Advance(long now)
    {
        var started = now - _nextFrame >= _period ? now : _nextFrame;
        _nextFrame = started + _period;
        return started;
    }

    /// <summary>Milliseconds until the slot after <paramref name="frameStarted"/> begins, rounded up; 0 when it is due.</summary>
    internal int GetDelayMilliseconds(long frameStarted, long now)
    {
        var remaining = frameStarted + _period - now;
        return remaining <= 0 ? 0 : (int)Math.Min(int.MaxValue, (remaining * 1000 + _frequency - 1) / _frequency);
    }
}
