/*
 * With no cameras present, the engine lists none, and starting from a remembered descriptor
 * returns false, reports NotSupportedException through OnError and leaves no frame.
 */
using CallaVia.Studio.Lib.Sources;
using FlashCap;
using Xunit;

namespace CallaVia.Studio.Tests.LibSources;

public sealed class CameraMediaEngineTests
{
    [Fact]
    public async Task WithNoDevices_EnumerationIsEmpty_AndOpeningReportsIt()
    {
        using var engine = new CameraMediaEngine();
        Exception? error = null;
        engine.OnError += ex => error = ex;

        Assert.Empty(engine.GetAvailableCameras());

        // A descriptor kept from earlier whose device is gone.
        var format = new VideoCharacteristics(PixelFormats.RGB24, 640, 480, 30);
        var stale = new CaptureDeviceDescriptor("USB Camera", [format]);
        // The failure comes back as false rather than as a thrown exception.
        Assert.False(await engine.StartCameraAsync(stale, format));
        Assert.IsType<NotSupportedException>(error);
        Assert.Null(engine.GetCurrentFrame());
    }
}
