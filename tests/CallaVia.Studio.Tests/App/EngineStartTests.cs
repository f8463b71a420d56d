using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class EngineStartTests
{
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
        Assert.NotNull(startFailure.InnerException);
        var engine = capture.CaptureEngine!;
        Assert.False(engine.IsStreaming);
        // A colour-plan change is refused while any output is registered or a start is still open.
        using (var lease = engine.TryAcquireCanvasReconfigurationLease(
                   OutputColorPlan.Resolve(Hdr10OutputSettings.Create(203, 1000))))
            Assert.NotNull(lease);

        await capture.DisposeAsync();
        // The failure was returned to the caller; no output id existed to report it under.
        Assert.Empty(reported);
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
