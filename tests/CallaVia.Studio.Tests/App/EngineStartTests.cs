using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DependencyInjection;
using CallaVia.Studio.Startup;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class EngineStartTests
{
    [AvaloniaFact]
    public Task AppStreamingStartWithoutFFmpegShowsTheFailureAndStaysOffAir() => WithAppServices(async provider =>
        {
            var recording = (RecordingService)provider.GetRequiredService<CallaVia.Studio.Engine.Interfaces.IRecordingService>();
            var status = provider.GetRequiredService<StreamingStatusViewModel>();
            var settings = provider.GetRequiredService<StreamingSettingsViewModel>().Settings;
            settings.RtmpUrl = "rtmp://127.0.0.1:1/live";
            settings.StreamKey = "key";

            // The primary start reports its failure through the streaming status, not to the caller.
            await recording.StartStreamingAsync();
            Dispatcher.UIThread.RunJobs();

            Assert.IsType<NotSupportedException>(status.Failure);
            Assert.False(status.IsLive);
            Assert.False(status.IsChangingState);
            Assert.False(recording.IsStreaming);
            AssertNoOutputLeft(provider.GetRequiredService<MediaCaptureServiceProvider>().CaptureService.CaptureEngine!);
        });

    [AvaloniaTheory]
    [InlineData(RecordingAudioCodec.Aac)]
    [InlineData(RecordingAudioCodec.Opus)]
    [InlineData(RecordingAudioCodec.PcmS24)]
    public Task AppRecordingStartWithEachAudioCodecReachesTheFFmpegFailure(RecordingAudioCodec audioCodec) => WithAppServices(async provider =>
        {
            var recording = (RecordingService)provider.GetRequiredService<CallaVia.Studio.Engine.Interfaces.IRecordingService>();
            provider.GetRequiredService<RecordSettingsViewModel>().SelectedAudioCodec = audioCodec;

            var failure = await Record.ExceptionAsync(recording.StartRecordingAsync);
            Dispatcher.UIThread.RunJobs();

            // The encoder takes the codec's encoder name and goes on to the FFmpeg call, unbound here.
            Assert.Equal(new NotSupportedException().Message, Assert.IsType<NotSupportedException>(failure).Message);
            Assert.Equal(failure.Message, provider.GetRequiredService<RecordingStatusViewModel>().LastErrorText);
        });

    // The program's services as App builds them, on a profile of their own.
    private static async Task WithAppServices(Func<ServiceProvider, Task> test)
    {
        var profile = Directory.CreateTempSubdirectory("callavia-profile-");
        try
        {
            Environment.SetEnvironmentVariable("CALLAVIA_WEB_API_BASE_URL", "http://127.0.0.1:9/");
            using var profileScope = StudioDataPaths.UseProfileRoot(profile.FullName);
            var services = new ServiceCollection().AddBrireVia(
                ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch), AppSettings.Load());
            await using var provider = services.BuildServiceProvider();
            await test(provider);
        }
        finally
        {
            profile.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task StreamingStartWithoutFFmpegFailsAndLeavesNoOutput()
    {
        await using var compositor = new SceneCompositorService(null, null);
        var capture = new MediaCaptureService(new Project(), compositorService: compositor);
        var reported = new List<(int Id, Exception Failure)>();
        capture.StreamingError += (id, error) => { lock (reported) reported.Add((id, error)); };
        var settings = new StreamingSettings { RtmpUrl = "rtmp://127.0.0.1:1/live", StreamKey = "key" };

        var failure = await Record.ExceptionAsync(() => capture.EnableStreamingAsync(settings));

        // The streaming output's own start report, over the unbound FFmpeg call.
        var startFailure = Assert.IsType<InvalidOperationException>(failure);
        Assert.Equal("Streaming start failed.", startFailure.Message);
        Assert.IsType<NotSupportedException>(startFailure.InnerException);
        Assert.False(capture.CaptureEngine!.IsStreaming);
        AssertNoOutputLeft(capture.CaptureEngine);

        await capture.DisposeAsync();
        // The failure was returned to the caller; no output id existed to report it under.
        Assert.Empty(reported);
    }

    [Fact]
    public async Task RecordingStartReachingTheEngineWithoutFFmpegFailsAndWritesNoMedia()
    {
        var directory = Directory.CreateTempSubdirectory("callavia-rec-");
        try
        {
            await using var compositor = new SceneCompositorService(null, null);
            var capture = new MediaCaptureService(new Project(), compositorService: compositor);
            var reported = new List<(int Id, Exception Failure)>();
            capture.RecordingError += (id, error) => { lock (reported) reported.Add((id, error)); };
            var path = Path.Combine(directory.FullName, "take.mp4");

            var failure = await Record.ExceptionAsync(() => capture.AddRecordingOutput(path, new RecorderSettings()));

            // The recording output throws its first cause itself: the unbound FFmpeg call.
            Assert.IsType<NotSupportedException>(failure);
            Assert.False(File.Exists(path));
            Assert.False(capture.CaptureEngine!.IsRecording);
            AssertNoOutputLeft(capture.CaptureEngine);

            await capture.DisposeAsync();
            Assert.Empty(reported);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    // A colour-plan change is refused while any output is registered or a start is still open.
    private static void AssertNoOutputLeft(SceneGraphCaptureEngine engine)
    {
        using var lease = engine.TryAcquireCanvasReconfigurationLease(
            OutputColorPlan.Resolve(Hdr10OutputSettings.Create(203, 1000)));
        Assert.NotNull(lease);
    }

    [Fact]
    public void VideoSamplingAdmitsOneFailureReportPerSinkSetChange()
    {
        using var compositor = new SceneCompositorService(null, null);
        var admission = compositor.VideoMixDriver.SamplingAdmission;
        Assert.True(admission.TryOpenFailureEpoch());
        Assert.False(admission.TryOpenFailureEpoch());

        var sink = new SynchronousProgramFrameGpuOutputSink(2, 30, (_, _) => true, () => false);
        var lease = compositor.RegisterVideoSink(sink, "vcam");
        Assert.True(admission.TryOpenFailureEpoch());
        Assert.False(admission.TryOpenFailureEpoch());

        // A second reference to one shared sink leaves the set as it was.
        var shared = new SynchronousProgramFrameGpuOutputSink(2, 30, (_, _) => true, () => false);
        var first = compositor.RegisterSharedVideoSink(shared);
        Assert.True(admission.TryOpenFailureEpoch());
        var second = compositor.RegisterSharedVideoSink(shared);
        Assert.False(admission.TryOpenFailureEpoch());
        second.Dispose();
        Assert.False(admission.TryOpenFailureEpoch());
        first.Dispose();
        Assert.True(admission.TryOpenFailureEpoch());

        compositor.StopVideoSink(lease, TimeSpan.FromSeconds(1));
        Assert.True(admission.TryOpenFailureEpoch());
        Assert.False(admission.TryOpenFailureEpoch());
    }
}
