/*
 * Checks how the NDI wrappers behave when no native NDI runtime can be loaded. A freshly built
 * NdiRuntime is expected to report itself unavailable, and both consumers fed that runtime fall
 * back quietly. The discovery service logs the reason, lists no sources and raises no change
 * events. The sender from the factory is inactive and drops raw frames, but refuses program video
 * with an exception.
 */
using CallaVia.Studio.Ndi;
using Xunit;

namespace CallaVia.Studio.Tests.Ndi;

public class NdiRuntimeAndDiscoveryTests
{
    [Fact]
    public void WithoutTheNdiRuntime_RuntimeIsUnavailable_AndDiscoveryListsNoSources()
    {
        // The test relies on the machine running it having no NDI runtime for this constructor to
        // find.
        using var runtime = new NdiRuntime();
        Assert.False(runtime.IsAvailable);
        Assert.StartsWith("NDI runtime не найден", runtime.UnavailableReason);

        var log = new List<string>();
        using var discovery = new NdiDiscoveryService(runtime, log.Add);
        var changes = 0;
        discovery.SourcesChanged += () => changes++;
        // With the runtime missing, Start is expected to log the runtime's reason rather than
        // throw, and to leave the source list empty without raising SourcesChanged.
        discovery.Start();

        Assert.Empty(discovery.Sources);
        Assert.Equal(0, changes);
        Assert.Contains(log, line => line.Contains(runtime.UnavailableReason!));
    }

    [Fact]
    public void OutputSenderFactory_WithoutTheRuntime_GivesAnInertSender()
    {
        using var runtime = new NdiRuntime();
        var log = new List<string>();
        // The factory still returns a sender, and its creation logs a line that names the
        // requested source in quotes.
        using var sender = new NdiOutputSenderFactory(runtime).Create("Program", log.Add);

        Assert.False(sender.IsActive);
        Assert.Contains(log, line => line.Contains("'Program'"));
        var pixels = new byte[16];
        unsafe
        {
            fixed (byte* pinned = pixels)
            {
                var data = (nint)pinned;
                // Raw output is dropped quietly; program output refuses.
                sender.SendVideoBgra(data, 2, 2, 8);
                sender.SendAudioInterleaved(new float[4], 2, 48000);
                // The cast reaches the program-output interface. Its NV12 call throws
                // InvalidOperationException here, while the raw BGRA and audio calls above return
                // without error.
                Assert.Throws<InvalidOperationException>(() =>
                    ((INdiProgramOutputSender)sender).SendProgramVideoNv12(data, 2, 2, 2, 30, 1, 0));
            }
        }
    }
}
