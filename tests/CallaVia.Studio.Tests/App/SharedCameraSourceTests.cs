/*
 * Tests SharedCameraSource's viewer leases and reference count, and two static helpers. Leases
 * from AcquireShowing and AcquireCalibrationShowing are expected to raise ShowingDemandChanged
 * with true on the first acquire and false once both are gone, and to be refused after BeginClose.
 * ResolveFormat picks a device format by size, rate, input connection and mode id. BuildConfigKey
 * is checked to include the input connection when the capture settings flag for it is passed.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Services.CameraSources;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class SharedCameraSourceTests
{
    /// <summary>
    /// The queued list receives the actions the source hands to its callback; the tests never run
    /// them.
    /// </summary>
    private static SharedCameraSource NewSource(List<Action> queued) =>
        new("cam-1", "Camera", null, queued.Add, null);

    [Fact]
    public void ShowingDemandIsRaisedOnFirstViewerAndClearedOnLast()
    {
        var queued = new List<Action>();
        var source = NewSource(queued);
        var changes = new List<bool>();
        source.ShowingDemandChanged += (_, showing) => changes.Add(showing);

        var preview = source.AcquireShowing();
        var calibration = source.AcquireCalibrationShowing();
        // Both leases together count as one CPU readback lease.
        Assert.Equal(1, source.ActiveCpuReadbackLeaseCount);
        preview.Dispose();
        // Disposing the same lease twice must not raise a second false event or push the count
        // below zero.
        preview.Dispose();
        calibration.Dispose();

        Assert.Equal([true, false], changes);
        Assert.Equal(0, source.ActiveCpuReadbackLeaseCount);
    }

    [Fact]
    public void ClosingSourceRefusesNewViewers()
    {
        var source = NewSource([]);
        // After BeginClose, both acquires throw ObjectDisposedException and leave the lease count
        // at 0.
        source.BeginClose();
        Assert.Throws<ObjectDisposedException>(() => source.AcquireShowing());
        Assert.Equal(0, source.ActiveCpuReadbackLeaseCount);
        Assert.Throws<ObjectDisposedException>(() => source.AcquireCalibrationShowing());
        Assert.Equal(0, source.ActiveCpuReadbackLeaseCount);
    }

    [Fact]
    public void OnlyTheLastReferenceCanBeReleasedAsLast()
    {
        var source = NewSource([]);
        // The count starts at zero here. Two AddRef calls give 2, TryReleaseLastReference refuses
        // at 2, and Release drops it to 1 and returns false. TryReleaseLastReference then succeeds
        // at 1, and a further Release with nothing held throws.
        source.AddRef();
        source.AddRef();
        Assert.False(source.TryReleaseLastReference());
        Assert.False(source.Release());
        Assert.True(source.TryReleaseLastReference());
        Assert.Throws<InvalidOperationException>(() => source.Release());
    }

    [Fact]
    public void FormatResolutionHonoursConnectionModeAndRate()
    {
        var device = new Device
        {
            Name = "Card",
            AvailableFormats =
            [
                new Format { Width = 1920, Height = 1080, MinFPS = 30, MaxFPS = 30, InputConnections = CameraVideoConnection.Sdi, DeckLinkModeId = 7 },
                new Format { Width = 1920, Height = 1080, MinFPS = 25, MaxFPS = 60, InputConnections = CameraVideoConnection.Hdmi, DeckLinkModeId = 9 },
                new Format { Width = 1280, Height = 720, MinFPS = 30, MaxFPS = 30 },
            ],
        };

        // With SDI asked for, the SDI format with mode 7 is chosen, and with Auto the HDMI format
        // with mode 9, whose 25 to 60 range covers 30. A mode id of 42, which no format has, gives
        // null.
        var sdi = SharedCameraSource.ResolveFormat(device, 1920, 1080, 30, "Auto", null, null, null, null, CameraInputConnection.Sdi);
        var any = SharedCameraSource.ResolveFormat(device, 1920, 1080, 30, "Auto", null, null, null, null, CameraInputConnection.Auto);
        var goneMode = SharedCameraSource.ResolveFormat(device, 1920, 1080, 30, "Auto", 42, null, null, null, CameraInputConnection.Auto);

        Assert.Equal(7u, sdi!.DeckLinkModeId);
        Assert.Equal(9u, any!.DeckLinkModeId);
        Assert.Null(goneMode);
    }

    [Fact]
    public void ConfigKeyIgnoresSettingsTheBackendCannotChange()
    {
        var hardware = new CameraHardwareDto { InputConnection = CameraInputConnection.Sdi };
        var other = new CameraHardwareDto { InputConnection = CameraInputConnection.Hdmi };

        // Without the InputConnection flag, SDI and HDMI hardware give equal keys. With the flag
        // the keys differ.
        Assert.Equal(
            SharedCameraSource.BuildConfigKey(hardware, 1920, 1080, 30, CameraCaptureSettings.None),
            SharedCameraSource.BuildConfigKey(other, 1920, 1080, 30, CameraCaptureSettings.None));
        Assert.NotEqual(
            SharedCameraSource.BuildConfigKey(hardware, 1920, 1080, 30, CameraCaptureSettings.InputConnection),
            SharedCameraSource.BuildConfigKey(other, 1920, 1080, 30, CameraCaptureSettings.InputConnection));
    }
}
