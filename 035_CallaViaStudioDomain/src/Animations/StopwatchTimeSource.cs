/*
 * Provides a pausable, seekable clock. While running, current time is a base offset plus the
 * stopwatch's elapsed time; while paused, it is the base offset alone. Pause folds the elapsed
 * time into the offset, and Start or Resume restarts the stopwatch from zero, so time continues
 * from where it stopped. Every member takes the same lock.
 */
using System.Threading;
using System.Diagnostics;
using System;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

public sealed class StopwatchTimeSource : ITimeSource
{
    private readonly Stopwatch _stopwatch = new();
    private readonly Lock _gate = new();

    private TimeSpan _baseOffset;
    private bool _running;

    public StopwatchTimeSource(TimeSpan startAt = default)
    {
        _baseOffset = startAt;
    }

    public TimeSpan CurrentTime
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _running ? _baseOffset + _stopwatch.Elapsed : _baseOffset;
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _running;
            }
        }
    }

    /// <summary>
    /// Starting while already running does nothing. Created at 2s and run for 3s, a pause holds 5s;
    /// resumed, CurrentTime reads 6s a second later.
    /// </summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            if (_running)
            {
                return;
            }

            _stopwatch.Restart();
            _running = true;
        }
    }

    public void Pause()
    {
        using (_gate.EnterScope())
        {
            if (!_running)
            {
                return;
            }

            // Accumulate elapsed time before stopping so CurrentTime stays at the pause
            // point. Without this, _baseOffset still holds the time from prior starts
            // and the next CurrentTime read would drop back to that prior value.
            _baseOffset += _stopwatch.Elapsed;
            _stopwatch.Reset();
            _running = false;
        }
    }

    public void Resume()
    {
        Start();
    }

    /// <summary>
    /// Moves the clock to an absolute time; a running clock keeps running from there.
    /// </summary>
    public void Seek(TimeSpan to)
    {
        using (_gate.EnterScope())
        {
            _baseOffset = to;
            if (_running)
            {
                _stopwatch.Restart();
            }
            else
            {
                _stopwatch.Reset();
            }
        }
    }

    /// <summary>
    /// Unlike Pause, this also resets the time to zero.
    /// </summary>
    public void Stop()
    {
        using (_gate.EnterScope())
        {
            _stopwatch.Reset();
            _baseOffset = TimeSpan.Zero;
            _running = false;
        }
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void TraceRead()
    {
    }
}
