/*
 * Checks the sizes and selected pixels of the QR pairing placeholder and the idle placeholder.
 * Pixel reads four bytes at row y times the stride plus x times four. The tests also check that a
 * non-https URL and a zero width are rejected.
 */
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class WebRtcQrPlaceholderTests
{
    private static byte[] Pixel(WebRtcPlaceholderFrame frame, int x, int y) =>
        frame.Pixels.AsSpan(y * frame.Stride + x * 4, 4).ToArray();

    [Fact]
    public void Qr_placeholder_keeps_the_canvas_aspect_and_grows_to_fit_the_code()
    {
        // A 1920×1080 canvas yields 1024×576, which keeps the 16:9 ratio. The stride is 1024×4 =
        // 4096 bytes.
        var wide = WebRtcQrPlaceholder.Create("https://pair.example/s/abc", 1920, 1080);
        Assert.Equal((1024, 576, 4096), (wide.Width, wide.Height, wide.Stride));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(wide, 0, 0));
        // At least one pixel on the middle row has a first byte of 0, which shows the code is
        // drawn across the white background.
        Assert.Contains(Enumerable.Range(0, wide.Width), x => Pixel(wide, x, wide.Height / 2)[0] == 0);

        // A 1024×100 strip keeps its width, but its height is raised above 100 so the code fits.
        var strip = WebRtcQrPlaceholder.Create("https://pair.example/s/abc", 1024, 100);
        Assert.Equal(1024, strip.Width);
        Assert.True(strip.Height > 100);

        Assert.Throws<ArgumentException>(() => WebRtcQrPlaceholder.Create("ftp://pair.example/s/abc"));
        Assert.Throws<ArgumentOutOfRangeException>(() => WebRtcQrPlaceholder.Create("https://pair.example/", 0, 10));
    }

    [Fact]
    public void Idle_placeholder_is_dimmed_with_a_centred_white_icon()
    {
        var idle = WebRtcQrPlaceholder.CreateIdle(1920, 1080);

        Assert.Equal((1024, 576), (idle.Width, idle.Height));
        // Idle corners are black with alpha 128.
        Assert.Equal(new byte[] { 0, 0, 0, 128 }, Pixel(idle, 0, 0));
        // This point, offset from (416, 208), lies on the icon and must be opaque white.
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(idle, 416 + 17, 208 + 1));
    }
}
