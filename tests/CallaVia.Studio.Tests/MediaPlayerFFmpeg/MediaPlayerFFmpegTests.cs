using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using Xunit;

namespace CallaVia.Studio.Tests.MediaPlayerFFmpeg;

public class MediaPlayerFFmpegTests
{
    [Fact]
    public void ServiceReportsMissingFfmpegAndRefusesToOpenMedia()
    {
        // Registered as the app does; no FFmpeg 7 libraries exist on this machine.
        IMediaPlayerService service = new FFmpegMediaPlayerService();

        Assert.False(service.IsAvailable);
        Assert.Contains("FFmpeg", service.UnavailableReason);
        var error = Assert.Throws<NotSupportedException>(() => service.OpenFrameReader("clip.mp4"));
        Assert.Equal(service.UnavailableReason, error.Message);
    }

    [Fact]
    public void MasterClockFreezesWhilePausedAndResumesWithoutJumping()
    {
        var clock = new MasterClock();
        clock.Start();
        Thread.Sleep(30);
        clock.Pause();
        var paused = clock.CurrentTime;
        Assert.True(paused >= 0.02);

        // The pause outlasts the resume bound by far, so a clock that kept running would be caught.
        Thread.Sleep(600);
        Assert.Equal(paused, clock.CurrentTime);

        clock.Resume();
        var resumed = clock.CurrentTime;
        Assert.InRange(resumed, paused, paused + 0.3);

        clock.Reset();
        Assert.False(clock.IsPlaying);
        Assert.Equal(0, clock.CurrentTime);
    }
}
