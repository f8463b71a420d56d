/*
 * Holds decoded video frames and releases each bitmap once the audio player's clock reaches the
 * frame's Pts. A render thread compares the head frame with CurrentAudioClock, drops late frames,
 * and raises OnFrameReady for due ones. It also pauses the audio when frames stop arriving. A
 * cleanup thread disposes frames handed to _framesToDispose, keeping disposal off the render path.
 * Stop joins both threads and disposes any frames left in either queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;
/// <summary>
/// SDL2视频时钟 - 支持音频回调时钟驱动
/// </summary>
public class SDL2VideoClock : IDisposable, IVideoClock
{
    private readonly ConcurrentQueue<DecodedVideoFrame> _frames = new();
    private readonly ConcurrentQueue<DecodedVideoFrame> _framesToDispose = new();

    private Thread _renderThread;
    private Thread _cleanupThread;
    private bool _isRunning;
    private bool _isPaused;
    private bool _isStalled;
    /// <summary>
    /// Time of the last rendered frame; together with StallTimeoutSeconds it decides when to pause
    /// the audio for lack of frames.
    /// </summary>
    private DateTime _lastFrameTime = DateTime.Now;

    private const int MaxFrames = 120;
    private const double StallTimeoutSeconds = 0.5;

    public event Action<SKBitmap> OnFrameReady;

    private readonly SDL2AudioPlayer _audioPlayer;

    public int FrameCount => _frames.Count;

    public SDL2VideoClock(SDL2AudioPlayer audioPlayer)
    {
        _audioPlayer = audioPlayer;
    }

    public void Start()
    {
        _isRunning = true;
        // Resetting the stamp gives a 0.5 s grace period before the first frame is required.
        _lastFrameTime = DateTime.Now;
        _isStalled = false;

        _renderThread = new Thread(RenderLoop)
        {
            IsBackground = true
        };

        _cleanupThread = new Thread(CleanupLoop)
        {
            IsBackground = true
        };

        _renderThread.Start();
        _cleanupThread.Start();
    }

    public void Stop()
    {
        _isRunning = false;
        _isPaused = false;
        _renderThread?.Join();
        _cleanupThread?.Join();
        Drain();
    }

    public void Pause() => _isPaused = true;
    public void Resume() => _isPaused = false;

    public void AddFrame(DecodedVideoFrame frame)
    {
        // 超量丢弃
        while (_frames.Count >= MaxFrames)
        {
            // At most 120 frames wait: the oldest are moved to the disposal queue, and the loop
            // rechecks Count if the render thread dequeued first.
            if (_frames.TryDequeue(out var old))
            {
                _framesToDispose.Enqueue(old);
            }
        }

        _frames.Enqueue(frame);
    }

    /// <summary>
    /// 渲染线程：直接用 SDL2 的音频时钟判断帧同步
    /// </summary>
    private void RenderLoop()
    {
        while (_isRunning)
        {
            if (_isPaused)
            {
                Thread.Sleep(10);
                continue;
            }

            // 使用队首帧检查同步
            if (!_frames.TryPeek(out var frame))
            {
                // 没有帧，等待
                if ((DateTime.Now - _lastFrameTime).TotalSeconds > StallTimeoutSeconds && !_isStalled)
                {
                    // After 0.5 s without a rendered frame the audio is paused once. This freezes
                    // its clock, so frames that arrive later are not all dropped as late.
                    _isStalled = true;
                    _audioPlayer.Pause();
                }
                Thread.Sleep(5);
                continue;
            }

            // Frames more than 0.25 s behind this clock are skipped: at 10.0, a frame at 9.7 is
            // dropped and one at 9.8 is kept.
            double currentAudioClock = _audioPlayer.CurrentAudioClock;

            // 1. 丢弃过期帧
            while (_frames.TryPeek(out var queuedFrame) &&
                   currentAudioClock - queuedFrame.Pts > 0.25)
            {
                if (_frames.TryDequeue(out var dropped))
                {
                    _framesToDispose.Enqueue(dropped);
                }
            }

            // Dropping may have emptied the queue, so the head is peeked again.
            if (!_frames.TryPeek(out frame))
            {
                continue;
            }

            // 2. 检查帧是否到期渲染
            double frameTimeDiff = frame.Pts - currentAudioClock;

            // A frame up to 10 ms early counts as due, so Pts 10.008 at clock 10.000 renders now.
            // Otherwise the thread sleeps until the frame is due, capped at 50 ms: Pts 10.030
            // sleeps 30 ms.
            if (frameTimeDiff <= 0.01) // 帧已到时间
            {
                if (_frames.TryDequeue(out var renderFrame))
                {
                    // The handler runs on the render thread, and the frame is queued for disposal
                    // as soon as it returns.
                    OnFrameReady?.Invoke(renderFrame.Bitmap);
                    _framesToDispose.Enqueue(renderFrame);
                    _lastFrameTime = DateTime.Now;

                    // 从停滞恢复
                    if (_isStalled)
                    {
                        _isStalled = false;
                        // Restarts the audio paused by the stall check, which also resumes its
                        // clock.
                        _audioPlayer.Resume();
                    }
                }
            }
            else
            {
                // 帧未到时间，短暂等待
                Thread.Sleep((int)Math.Min(frameTimeDiff * 1000, 50));
            }
        }
    }

    /// <summary>
    /// 清理线程：异步清理 AVFrame
    /// </summary>
    private void CleanupLoop()
    {
        while (_isRunning)
        {
            if (_framesToDispose.TryDequeue(out var frame))
            {
                frame.Dispose(); // 异步清理 AVFrame
            }
            else
            {
                Thread.Sleep(10);
            }
        }

        // 清理剩余帧
        while (_framesToDispose.TryDequeue(out var frame))
        {
            // Once _isRunning is cleared, frames still waiting for disposal are disposed before
            // the thread ends.
            frame.Dispose();
        }
    }

    private void Drain()
    {
        // Runs after both threads are joined, so it disposes whatever neither thread took.
        while (_frames.TryDequeue(out var frame))
        {
            frame.Dispose();
        }

        while (_framesToDispose.TryDequeue(out var frame))
        {
            frame.Dispose();
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
