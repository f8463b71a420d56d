/*
 * Buffers decoded video frames and, on each Tick, chooses which one to show against the media
 * clock. EnqueueFrame admits at most eight queued frames. During an exact seek, it refuses frames
 * before the target until a frame is current. The first frame goes through PresentPrerollFrame,
 * which rebases the clock to that frame's timestamp. After that, Tick skips frames more than 40 ms
 * late and presents the queue head once it is no more than 5 ms ahead of the clock. Frames
 * replaced during Tick go to a dispose queue that is released only when ProcessDisposeQueue, Flush
 * or Dispose runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer;

public sealed class VideoFrameScheduler : IDisposable
{
    private readonly IMediaClock _clock;
    private readonly ConcurrentQueue<IVideoFrame> _frameQueue = new();
    /// <summary>
    /// Replaced and late frames are parked here rather than disposed inside Tick or pre-roll.
    /// </summary>
    private readonly ConcurrentQueue<IVideoFrame> _disposeQueue = new();
    /// <summary>
    /// A frame whose PTS trails the clock by more than this is late and may be skipped.
    /// </summary>
    private const double DropThresholdSec = 0.040;
    /// <summary>
    /// A frame may be presented up to this far ahead of the clock.
    /// </summary>
    private const double PresentToleranceSec = 0.005;
    private bool _exactSeek;
    private volatile IVideoFrame? _currentFrame;
    private long _framesPresented;
    private long _framesDropped;
    /// <summary>
    /// Kept with Interlocked next to the queue and incremented after Enqueue, so it can briefly
    /// read lower than the queue's real contents.
    /// </summary>
    private int _queueSize;

    /// <summary>While exact seeking is set and no frame is current yet, frames strictly earlier than
    /// the clock's target position are refused outright rather than shown.</summary>
    public void SetExactSeek(bool exact) => Volatile.Write(ref _exactSeek, exact);

    public long FramesPresented => Volatile.Read(ref _framesPresented);
    public long FramesDropped => Volatile.Read(ref _framesDropped);
    public int QueueSize => Volatile.Read(ref _queueSize);
    public IVideoFrame? CurrentFrame => _currentFrame;

    public VideoFrameScheduler(IMediaClock clock)
    {
        _clock = clock;
    }

    public bool EnqueueFrame(IVideoFrame frame)
    {
        // Example: target 10.0 s with no current frame refuses a frame at 9.96 s; once a frame is
        // current, this check no longer applies.
        if (Volatile.Read(ref _exactSeek) && _currentFrame == null
            && frame.PresentationTime < _clock.TargetPosition - 1e-6)
        {
            frame.Dispose();
            Interlocked.Increment(ref _framesDropped);
            // Do not clear the flag here: later frames of the same seek may still reach the target.
            return false;
        }

        // With eight queued, the new frame is disposed at once and counted as dropped.
        if (Volatile.Read(ref _queueSize) >= 8)
        {
            frame.Dispose();
            Interlocked.Increment(ref _framesDropped);
            return false;
        }

        _frameQueue.Enqueue(frame);
        Interlocked.Increment(ref _queueSize);
        return true;
    }

    public ScheduleResult Tick()
    {
        // Whenever the clock reports not running, the current frame is kept with no dequeueing.
        if (!_clock.IsRunning)
        {
            return new ScheduleResult(_currentFrame, ScheduleAction.Hold);
        }
        if (_currentFrame == null)
        {
            // Pre-roll on the retimed anchor.
            return PresentPrerollFrame();
        }

        var clockTime = _clock.CurrentTime;

        IVideoFrame? bestFrame = null;
        // The loops below are limited to the count seen here, so frames added mid-Tick are left
        // for the next Tick.
        var queueCount = Math.Max(0, Volatile.Read(ref _queueSize));

        // Each late frame replaces the previous candidate, which is queued for disposal and
        // counted as dropped. Example: with the clock at 5.00, a frame at 4.95 is late (−0.05 <
        // −0.04) and only the newest late frame survives.
        while (queueCount > 0 && _frameQueue.TryPeek(out var next) && next.PresentationTime - clockTime < -DropThresholdSec)
        {
            if (_frameQueue.TryDequeue(out var dequeued))
            {
                Interlocked.Decrement(ref _queueSize);
                queueCount--;
                if (bestFrame is not null)
                {
                    QueueForDispose(bestFrame);
                    Interlocked.Increment(ref _framesDropped);
                }

                bestFrame = dequeued;
            }
        }

        // Example: with the clock at 5.000, a head at 5.004 is taken and replaces any late
        // candidate, while a head at 5.010 stays queued.
        if (queueCount > 0 && _frameQueue.TryPeek(out var head) && (head.PresentationTime - clockTime <= PresentToleranceSec))
        {
            if (_frameQueue.TryDequeue(out var dequeued))
            {
                Interlocked.Decrement(ref _queueSize);
                if (bestFrame is not null)
                {
                    QueueForDispose(bestFrame);
                    Interlocked.Increment(ref _framesDropped);
                }
                bestFrame = dequeued;
            }
        }

        if (bestFrame is not null)
        {
            // The previous frame is handed to the dispose queue rather than disposed here.
            var previous = Interlocked.Exchange(ref _currentFrame, bestFrame);
            if (previous is not null)
            {
                QueueForDispose(previous);
            }
            Interlocked.Increment(ref _framesPresented);

            return new ScheduleResult(bestFrame, ScheduleAction.Present);
        }

        // Wait means frames are queued but all are still early; Hold means the queue is empty.
        if (_frameQueue.TryPeek(out _))
        {
            return new ScheduleResult(_currentFrame, ScheduleAction.Wait);
        }

        return new ScheduleResult(_currentFrame, ScheduleAction.Hold);
    }

    /// <summary>Present the first decoded frame once, retime the wall anchor to its PTS, and stay on it.</summary>
    internal ScheduleResult PresentPrerollFrame()
    {
        if (_currentFrame != null)
        {
            return new ScheduleResult(_currentFrame, ScheduleAction.Hold);
        }

        // EnqueueFrame publishes a frame before it increments QueueSize,
        // so TryPeek can see a frame while QueueSize still reads 0. Do NOT gate on QueueSize.
        // Two-phase pop against the target position: shed frames already before it
        // (they would be presented as stale), then present the first frame at/after it.
        var wallBase = _clock.TargetPosition;
        // With exact seek, anything before the target is shed; otherwise 40 ms of slack is
        // allowed. Example: with a target of 10.0 s, a non-exact seek sheds 9.95 but keeps 9.97.
        while (_frameQueue.TryPeek(out var stale) &&
               stale.PresentationTime < wallBase - (Volatile.Read(ref _exactSeek) ? 1e-6 : DropThresholdSec))
        {
            if (_frameQueue.TryDequeue(out var dropped))
            {
                Interlocked.Decrement(ref _queueSize);
                QueueForDispose(dropped);
                Interlocked.Increment(ref _framesDropped);
            }
        }
        if (_frameQueue.TryDequeue(out var first))
        {
            // The clock is re-anchored to the shown frame so following Ticks measure from it; on
            // the audio master clock this has effect only in wall mode.
            _clock.RebaseTo(first.PresentationTime);
            var previous = Interlocked.Exchange(ref _currentFrame, first);
            // Decremented after the dequeue to match EnqueueFrame's order.
            Interlocked.Decrement(ref _queueSize);
            if (previous is not null) QueueForDispose(previous);
            Interlocked.Increment(ref _framesPresented);
            return new ScheduleResult(first, ScheduleAction.Present);
        }

        return new ScheduleResult(null, ScheduleAction.Hold);
    }

    public void Flush()
    {
        while (_frameQueue.TryDequeue(out var frame))
        {
            frame.Dispose();
        }
        // The counter is reset directly after draining the queue.
        _queueSize = 0;
        // Unlike Tick, Flush disposes the current frame immediately.
        Interlocked.Exchange(ref _currentFrame, null)?.Dispose();
        ProcessDisposeQueue();
    }

    public void ProcessDisposeQueue()
    {
        while (_disposeQueue.TryDequeue(out var frame))
        {
            frame.Dispose();
        }
    }

    private void QueueForDispose(IVideoFrame frame)
    {
        _disposeQueue.Enqueue(frame);
    }

    public void Dispose()
    {
        Flush();
        ProcessDisposeQueue();
    }

    private static class VerboseLog
    {
        [Conditional("DEBUG_VERBOSE")]
        internal static void Write(string message) { }
    }
}
