/*
 * Tests the Windows virtual camera manager away from Windows, where adding a channel must fail
 * cleanly, and checks how it handles unknown channels and disposal. The factory records each
 * channel ID it is asked for.
 */
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Windows.VCam;
using CallaVia.Studio.VCamSource.Protocol;
using Xunit;

namespace CallaVia.Studio.Tests.EngineWindowsVCam;

public class VirtualCameraManagerTests
{
    // The manager as the program wires it: one Media Foundation backend per channel, on the
    // channel's own shared files.
    private static WindowsVirtualCameraManager CreateManager(List<string> createdChannels) =>
        new(channelId =>
        {
            // Recorded so the test can count how many backends the adds created.
            createdChannels.Add(channelId);
            return new WindowsMfVirtualCameraBackend(
                new DefaultMfVirtualCameraHost(),
                VCamProtocol.ControlFilePathFor(channelId),
                VCamProtocol.PixelsFilePathFor(channelId),
                VCamProtocol.FrameReadyEventNameFor(channelId),
                VCamProtocol.WriterLockFilePathFor(channelId),
                VCamProtocol.MetadataFilePathFor(channelId));
        });

    [Fact]
    public async Task Off_Windows_adding_a_channel_is_refused_and_leaves_no_channel_behind()
    {
        // On Windows the backend would start a real camera, so the test runs only elsewhere.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The Media Foundation camera starts on Windows 11.");
        var created = new List<string>();
        using var manager = CreateManager(created);
        var config = new VCamConfig(1280, 720, 30, "Studio Cam");

        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => manager.AddCameraAsync(config));
        Assert.Empty(manager.Cameras);
        Assert.False(manager.HasAnyRunning);

        // The failed transaction is released: a retry starts afresh instead of waiting, and the
        // rolled-back channel is not parked as faulted.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => manager.AddCameraAsync(config));
        // Each attempt builds a new backend, for the same channel ID both times.
        Assert.Equal(2, created.Count);
        Assert.Equal(created[0], created[1]);

        // Removing the rolled-back channel and stopping all must still succeed and leave no
        // camera.
        await manager.RemoveCameraAsync(created[0]);
        await manager.StopAllAsync();
        Assert.Empty(manager.Cameras);
    }

    [Fact]
    public async Task Removing_an_unknown_channel_is_a_no_op_and_a_disposed_manager_refuses_adds()
    {
        // Not in a using block, so the test can dispose the manager partway through.
        var manager = CreateManager([]);
        await manager.RemoveCameraAsync("missing");
        Assert.Empty(manager.Cameras);

        manager.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(
            () => manager.AddCameraAsync(new VCamConfig(640, 360, 30, "Late")));
    }
}
