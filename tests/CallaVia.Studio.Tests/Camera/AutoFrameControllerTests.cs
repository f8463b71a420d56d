/*
 * Feeds AutoFrameController synthetic 100×100 masks holding one filled box and checks the crops it
 * returns. The tests cover a gradual approach to the box within the zoom and velocity limits, the
 * refusal of an out-of-order mask, a drift back to the full frame when only Advance is called, and
 * the rejection of a buffer shorter than width times height.
 */
using CallaVia.Studio.Camera.Tracking;
using CallaVia.Studio.Core.Media;
using Xunit;

namespace CallaVia.Studio.Tests.Camera;

public class AutoFrameControllerTests
{
    /// <summary>
    /// Timestamps are in nanoseconds, so one second is 10^9.
    /// </summary>
    private const long Second = 1_000_000_000;
    private static readonly CameraAutoFrameSettings Settings = CameraAutoFrameSettings.Default;

    /// <summary>
    /// Fills the half-open box [x0, x1) × [y0, y1) of a row-major 100-wide mask with 255. For
    /// example, (60, 40, 80, 60) covers 20×20 pixels, which is 0.6–0.8 by 0.4–0.6 of the frame.
    /// </summary>
    private static byte[] MaskWithBox(int x0, int y0, int x1, int y1)
    {
        var mask = new byte[100 * 100];
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                mask[y * 100 + x] = 255;
        return mask;
    }

    [Fact]
    public void The_crop_moves_toward_a_face_box_within_the_pan_and_zoom_limits()
    {
        var controller = new AutoFrameController();
        var box = MaskWithBox(60, 40, 80, 60);

        var first = controller.UpdateMask(box, 100, 100, 1, VideoRotation.None, Second, Settings);
        // The very first mask yields the full frame, with no movement yet.
        Assert.Equal(CameraAutoFrameCrop.FullFrame(1, VideoRotation.None), first);

        var crop = first;
        for (var i = 1; i <= 40; i++)
            crop = controller.UpdateMask(box, 100, 100, 1 + i, VideoRotation.None, Second + i * Second / 10, Settings);

        // MaxZoom 2 bounds the side at 0.5, and the dead zone stops the approach just short of it;
        // the crop holds the box.
        Assert.InRange(crop.Width, 0.5f, 0.5f + Settings.DeadZone);
        Assert.True(crop.X <= 0.6f && crop.X + crop.Width >= 0.8f);
        Assert.True(crop.Y <= 0.4f && crop.Y + crop.Height >= 0.6f);

        var fresh = new AutoFrameController();
        fresh.UpdateMask(box, 100, 100, 1, VideoRotation.None, Second, Settings);
        var step = fresh.UpdateMask(box, 100, 100, 2, VideoRotation.None, Second + Second / 10, Settings);
        // One 0.1 s step may spend at most MaxPanVelocityPerSecond * 0.1 on zoom and pan together.
        Assert.True(1 - step.Width <= Settings.MaxZoomVelocityPerSecond * 0.1f + 1e-4f);
    }

    [Fact]
    public void A_stale_mask_is_ignored_and_a_lost_subject_returns_to_the_full_frame()
    {
        var controller = new AutoFrameController();
        var box = MaskWithBox(60, 40, 80, 60);
        var crop = default(CameraAutoFrameCrop);
        for (var i = 0; i < 30; i++)
            crop = controller.UpdateMask(box, 100, 100, 1 + i, VideoRotation.None, Second + i * Second / 10, Settings);

        // Frame number 5 is behind the last one accepted (30), so this empty mask is ignored
        // despite its later timestamp, and the previous crop is returned unchanged.
        var stale = controller.UpdateMask(new byte[100 * 100], 100, 100, 5, VideoRotation.None, 10 * Second, Settings);
        Assert.Equal(crop, stale);

        var now = Second + 29 * Second / 10;
        for (var i = 1; i <= 80; i++)
            crop = controller.Advance(now + i * Second / 10, 30, VideoRotation.None, Settings);
        Assert.Equal(1f, crop.Width);
        Assert.Equal((0f, 0f), (crop.X, crop.Y));
    }

    [Fact]
    public void A_mask_smaller_than_its_geometry_is_refused()
    {
        // Ten bytes cannot cover 100 × 100 pixels, so the call throws before any tracking happens.
        Assert.Throws<ArgumentException>(() =>
            new AutoFrameController().UpdateMask(new byte[10], 100, 100, 1, VideoRotation.None, Second, Settings));
    }
}
