/*
 * Checks how a normalized point in a captured image becomes client coordinates inside the target
 * window, for whole-monitor and window-frame captures. Each mapping goes from image fraction to
 * pixels, then to desktop position, then subtracts the client origin. Points outside the client,
 * non-finite fractions and targets that are not active map to nothing.
 */
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ScreenCapture.Models;
using Xunit;

namespace CallaVia.Studio.Tests.ScreenCapture;

public class CapturedInputMappingTests
{
    /// <summary>
    /// This active target is window 10 in process 100 with an 800x600 client. The tests below reuse
    /// it as the eligible snapshot.
    /// </summary>
    private static readonly CapturedWindowInputTargetSnapshot Active = new(
        CapturedWindowInputTargetStatus.Active, CapturedWindowInputRevocationReason.None, 10, 100, 800, 600, 1, 2);

    [Fact]
    public void MonitorPointMapsThroughTheDesktopOffsetIntoTheClient()
    {
        // A 1920x1080 monitor left of the primary; the client sits at desktop (-1800, 100).
        var monitor = new ScreenCaptureDevice("m", "m", 1920, 1080, false, 1) { DesktopX = -1920, DesktopY = 0 };

        // 0.25 x 1920 = 480 px into the monitor, which is desktop -1920 + 480 = -1440, and -1440 -
        // (-1800) = 360. For y, 0.5 x 1080 = 540, then 540 - 100 = 440.
        Assert.True(CapturedMonitorInputMapping.TryMapToWindowClient(
            monitor, Active, -1800, 100, 0.25, 0.5, out int x, out int y));
        Assert.Equal((360, 440), (x, y));
        // 0.01 x 1920 = 19.2 gives desktop x -1900.8, which lies left of the client origin at
        // -1800, so mapping fails.
        Assert.False(CapturedMonitorInputMapping.TryMapToWindowClient(
            monitor, Active, -1800, 100, 0.01, 0.5, out _, out _));
    }

    [Fact]
    public void WindowFramePointMapsPastTheFrameBorderAndClampsTheEdge()
    {
        // Frame at (100, 50) 816x639; the client starts 8 px right and 31 px down.
        Assert.True(CapturedWindowFrameInputMapping.TryMapToWindowClient(
            Active, 100, 50, 816, 640, 108, 81, 0.5, 0.5, out int x, out int y));
        Assert.Equal((400, 289), (x, y));
        // This fraction gives 100 + 807.6 - 108 = 799.6, which lands on 799, the last column of
        // the 800-wide client.
        Assert.True(CapturedWindowFrameInputMapping.TryMapToWindowClient(
            Active, 100, 50, 816, 640, 108, 81, 807.6 / 816, 0.5, out x, out _));
        Assert.Equal(799, x);
    }

    [Fact]
    public void IneligibleTargetOrOutOfRangePointMapsNothing()
    {
        var revoked = Active with { Status = CapturedWindowInputTargetStatus.Revoked };

        Assert.False(CapturedWindowFrameInputMapping.TryMapToWindowClient(
            revoked, 0, 0, 800, 600, 0, 0, 0.5, 0.5, out _, out _));
        // A NaN fraction is refused even on an active target.
        Assert.False(CapturedWindowFrameInputMapping.TryMapToWindowClient(
            Active, 0, 0, 800, 600, 0, 0, double.NaN, 0.5, out _, out _));
    }
}
