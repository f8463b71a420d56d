/*
 * Paces decoded video frames against the OpenAL audio player's clock and hands each bitmap to
 * OnFrameReady when it is due. Frames arrive through AddFrame. A render thread drops late frames,
 * shows the due one or sleeps, and it passes every frame it takes to a queue that a cleanup thread
 * disposes. Stop joins both threads before disposing what is left.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Video playback clock that synchronizes video frames with audio clock using Silk.NET.OpenAL.
/// </summary>
public class UnifiedVideoClock : IDisposable, IVideoClock
{
    private readonly ConcurrentQueue<DecodedVideoFrame> _frames = new();
    private readonly ConcurrentQueue<DecodedVideoFrame> _framesToDispose = new();
    private readonly UnifiedSilkOpenALAudioPlayer _audioPlayer;
    private Thread? _renderThread;
    private Thread? _cleanupThread;
    private bool _isRunning;
    /// <summary>
    /// The most frames the pending queue holds; a decoder can read FrameCount to hold off before
    /// this is reached.
    /// </summary>
    private const int MaxFrames = 120;

    public event Action<SKBitmap>? OnFrameReady;

    public int FrameCount => _frames.Count;

    public UnifiedVideoClock(UnifiedSilkOpenALAudioPlayer audioPlayer)
    {
        _audioPlayer = audioPlayer;
    }

    public void Start()
    {
        _isRunning = true;
        _renderThread = new Thread(RenderLoop) { IsBackground = true };
        _cleanupThread = new Thread(CleanupLoop) { IsBackground = true };
        _renderThread.Start();
        _cleanupThread.Start();
    }

    public void Stop()
    {
        _isRunning = false;
        _renderThread?.Join();
        _cleanupThread?.Join();
        Drain();
    }

    public void AddFrame(DecodedVideoFrame frame)
    {
        // With 120 frames queued, the oldest is moved to disposal before the new one is added, so
        // the newest frames survive.
        while (_frames.Count >= MaxFrames)
        {
            if (_frames.TryDequeue(out var dropped))
                _framesToDispose.Enqueue(dropped);
            else
                break;
        }
        _frames.Enqueue(frame);
    }

    private void RenderLoop()
    {
        while (_isRunning)
        {
            if (_frames.TryPeek(out var next))
            {
                // A head frame more than 250 ms behind the clock is dropped; for example, with the
                // clock at 5.0 s, a frame with Pts 4.7 s goes straight to disposal.
                double audioClock = _audioPlayer.CurrentAudioClock;

                // Drop old frames
                while (_frames.TryPeek(out var head) && audioClock - head.Pts > 0.250)
                {
                    if (_frames.TryDequeue(out var dropped))
                        _framesToDispose.Enqueue(dropped);
                }

                if (_frames.TryPeek(out next))
                {
                    double diff = next.Pts - audioClock;

                    // A frame at most 10 ms ahead is shown now. Otherwise the thread sleeps for
                    // the gap, capped at 50 ms: 30 ms ahead sleeps 30 ms, and 200 ms ahead sleeps
                    // 50 ms before rechecking.
                    if (diff <= 0.010)
                    {
                        if (_frames.TryDequeue(out var frame))
                        {
                            OnFrameReady?.Invoke(frame.Bitmap);
                            _framesToDispose.Enqueue(frame);
                        }
                    }
                    else
                    {
                        Thread.Sleep((int)Math.Min(diff * 1000, 50));
                    }
                }
            }
            else
            {
                Thread.Sleep(5);
            }
        }
    }

    private void CleanupLoop()
    {
        while (_isRunning)
        {
            if (_framesToDispose.TryDequeue(out var frame))
                frame.Dispose();
            else
                Thread.Sleep(10);
        }
        // After the stop flag clears, frames still waiting are disposed before the thread exits.
        while (_framesToDispose.TryDequeue(out var rem))
            rem.Dispose();
    }

    private void Drain()
    {
        while (_frames.TryDequeue(out var f)) f.Dispose();
        while (_framesToDispose.TryDequeue(out var f)) f.Dispose();
    }

    public void Dispose() => Stop();
}
