/*
 * Measures playback time in seconds from the Stopwatch counter, minus the time spent paused. Start
 * stamps the origin, Pause freezes the current reading into _pausedTime, Resume adds the pause
 * length to _totalPausedDuration, and Reset zeroes every field. One lock guards all fields, so
 * callers on audio and render threads see consistent values.
 */
using System;
using System.Diagnostics;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;


/// <summary>
/// 主时钟：基于系统高精度计时器的音视频时间基准
/// </summary>
public class MasterClock
{
    private readonly object _lock = new object();
    private double _startTime;
    private double _pausedTime;
    private double _totalPausedDuration;
    private bool _isPlaying;

    /// <summary>
    /// While stopped or paused this returns the frozen value, which is 0 after Reset. While running
    /// it is now minus start minus total paused time, clamped so it is never negative.
    /// </summary>
    public double CurrentTime
    {
        get
        {
            lock (_lock)
            {
                if (!_isPlaying)
                    return _pausedTime;

                double now = GetSystemTime();
                double elapsed = now - _startTime - _totalPausedDuration;
                return Math.Max(0, elapsed);
            }
        }
    }

    public bool IsPlaying => _isPlaying;

    public void Start()
    {
        lock (_lock)
        {
            if (_isPlaying) return;

            _startTime = GetSystemTime();
            _isPlaying = true;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (!_isPlaying) return;

            // Reads CurrentTime while already holding _lock; C# locks are re-entrant, so the
            // nested lock in the getter does not block.
            _pausedTime = CurrentTime;
            _isPlaying = false;
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (_isPlaying) return;

            double now = GetSystemTime();
            // start + pausedTime + totalPaused equals the moment Pause ran, so this is the pause
            // length. Example: start at 100 and pause at 110 give pausedTime 10; resuming at 115
            // adds 5; at 120 CurrentTime reads 120 − 100 − 5 = 15.
            double pauseDuration = now - (_startTime + _pausedTime + _totalPausedDuration);
            _totalPausedDuration += pauseDuration;
            _isPlaying = true;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _startTime = 0;
            _pausedTime = 0;
            _totalPausedDuration = 0;
            _isPlaying = false;
        }
    }

    private static double GetSystemTime()
    {
        // Converts raw ticks to seconds using the counter frequency.
        return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    }
}
