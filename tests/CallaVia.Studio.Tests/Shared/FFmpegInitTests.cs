using CallaVia.Studio.Shared;
using Xunit;

namespace CallaVia.Studio.Tests.Shared;

public class FFmpegInitTests
{
    [Fact]
    public void Initialise_without_ffmpeg_libraries_reports_unavailable_through_the_sink()
    {
        var messages = new List<string>();
        FFmpegInit.DiagnosticLogSink = (_, message) => messages.Add(message);
        var empty = Directory.CreateTempSubdirectory().FullName;

        FFmpegInit.Initialise(libraryDirectory: empty);

        Assert.False(FFmpegInit.IsAvailable);
        Assert.Contains(messages, m => m.Contains("unavailable") && m.Contains(empty));
        Assert.True(FFmpegInit.TryRemoveDiagnosticLogSink(FFmpegInit.DiagnosticLogSink!));
    }
}
