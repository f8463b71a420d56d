/*
 * Drives VideoFrameScheduler from an AudioMasterClock that follows a 1000 Hz mono ring, so the
 * test moves time by writing and reading audio samples. Frames at 0, 0.1 and 0.5 s are queued.
 * Tick presents a frame once the clock reaches its presentation time and otherwise waits.
 * ProcessDisposeQueue then disposes the frame that was replaced.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.Interfaces;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.MediaPlayer;

public class VideoFrameSchedulerTests
{
    [Fact]
    public void PresentsFramesAsTheAudioClockReachesThem()
    {
        var ring = new AudioRingBuffer(durationSeconds: 1, sampleRate: 1000, channels: 1);
        var clock = new AudioMasterClock(ring, sampleRate: 1000, channels: 1);
        using var scheduler = new VideoFrameScheduler(clock);
        var first = new Frame(0.0);
        var second = new Frame(0.1);
        var later = new Frame(0.5);
        foreach (var frame in new[] { first, second, later })
            Assert.True(scheduler.EnqueueFrame(frame));
        clock.Start();

        Assert.Equal(new ScheduleResult(first, ScheduleAction.Present), scheduler.Tick());
        Assert.Equal(ScheduleAction.Wait, scheduler.Tick().Action);

        // Playing 100 ms of audio moves the clock onto the second frame.
        ring.Write(new float[100]);
        ring.Read(new float[100]);
        Assert.Equal(new ScheduleResult(second, ScheduleAction.Present), scheduler.Tick());
        // A presented frame stays current, so the next Tick returns it again, this time with Wait.
        Assert.Equal(new ScheduleResult(second, ScheduleAction.Wait), scheduler.Tick());

        scheduler.ProcessDisposeQueue();
        // Only the replaced first frame is disposed; the frame on screen stays alive.
        Assert.True(first.Disposed);
        Assert.False(second.Disposed);
    }

    /// <summary>
    /// A minimal frame that records its disposal and never offers a texture or bitmap.
    /// </summary>
    private sealed class Frame(double time) : IVideoFrame
    {
        public bool Disposed { get; private set; }
        public double PresentationTime => time;
        public int Width => 2;
        public int Height => 2;
        public VideoPixelFormat Format => VideoPixelFormat.Bgra8;
        public bool IsFullRange { get; set; }
        public bool IsBt709 { get; set; }
        public bool TryGetD3D11Texture(out nint texture, out int arrayIndex) { texture = 0; arrayIndex = 0; return false; }
        public bool TryGetBitmap(out SKBitmap bitmap) { bitmap = null!; return false; }
        public void Dispose() => Disposed = true;
    }
}
