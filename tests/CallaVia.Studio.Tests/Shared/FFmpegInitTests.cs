using CallaVia.Studio.Shared;
using Xunit;

namespace CallaVia.Studio.Tests.Shared;

public class FFmpegInitTests
{
    [Fact]
    public void Initialise_without_ffmpeg_libraries_reports_unavailable()
    {
        // Initialise binds once per process; whichever test calls it first, no FFmpeg 7 is here.
        FFmpegInit.Initialise(libraryDirectory: Directory.CreateTempSubdirectory().FullName);

        Assert.False(FFmpegInit.IsAvailable);
    }
}
