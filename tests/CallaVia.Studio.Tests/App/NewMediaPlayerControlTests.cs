/*
 * Checks that, with FFmpeg unavailable, opening a file on the media player reports a
 * NotSupportedException through MediaErrorOccurred and leaves the player stopped with no media
 * information.
 */
using CallaVia.Studio.Controls;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class NewMediaPlayerControlTests
{
    [Fact]
    public async Task OpenWithoutFFmpegReportsErrorAndStaysStopped()
    {
        using var player = new NewMediaPlayerControl();
        Exception? reported = null;
        player.MediaErrorOccurred += error => reported = error;

        await player.OpenAndPlayAsync("missing.mp4", TestContext.Current.CancellationToken);

        Assert.IsType<NotSupportedException>(reported);
        Assert.False(player.IsPlaying);
        Assert.Null(player.MediaInfo);
    }
}
