/*
 * Checks the FFmpeg filter-graph text that FilterManager builds from CPU filters. Numbers are
 * formatted with the invariant culture even under a German current culture, and strengths are
 * clamped. A chromakey with a background image wires named pads into an overlay, and GPU key
 * filters add nothing to the string. The last test runs GpuChromakeyShader directly on a two-pixel
 * bitmap.
 */
using System.Globalization;
using CallaVia.Studio.Camera.Filters;
using CallaVia.Studio.Camera.Shaders;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.Camera;

public class CameraFilterTests
{
    [Fact]
    public void Each_cpu_filter_joins_the_graph_description_with_invariant_numbers()
    {
        var previous = CultureInfo.CurrentCulture;
        // de-DE writes a comma as the decimal separator, so any culture-sensitive formatting would
        // show up as "0,10".
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var manager = new FilterManager();
            manager.AddFilter(new EqFilter(0.1, 1.2, 0.8, 1.1));
            manager.AddFilter(new GammaFilter(1.5));
            manager.AddFilter(new HueFilter(12.34));
            manager.AddFilter(new SharpnessFilter(1));
            manager.AddFilter(new DenoiseFilter(4, 8));
            manager.AddFilter(new FlipFilter(horizontal: true, vertical: true));
            manager.AddFilter(new ChromakeyFilter(new SKColor(0, 255, 0), 0.25, 0.5));

            // Filters are joined by commas in the order added. The hue is rounded to one decimal
            // (12.34 becomes 12.3). The denoise values expand to four, the second and fourth being
            // three quarters of the first and third (4 gives 3, 8 gives 6). The sharpness amount 1
            // adds a second amount of 0.50.
            Assert.Equal(
                "eq=brightness=0.10:contrast=1.20:saturation=0.80:gamma=1.10,eq=gamma=1.50,hue=h=12.3," +
                "unsharp=5:5:1.00:5:5:0.50,hqdn3d=4.0:3.0:8.0:6.0,hflip,vflip,chromakey=0x00FF00:0.25:0.5",
                manager.GetFilterDescription());
        }
        finally
        {
            // The culture is restored in finally so that later tests on this thread see the
            // original culture.
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void Strengths_outside_their_ranges_are_clamped_in_the_filter_string()
    {
        // Denoise 50 is clamped to 20, which gives 15 by the same three-quarter rule, and −1
        // becomes 0. Gamma 5 is capped at 3, and sharpness 9 at 2 with a second amount of 1.
        Assert.Equal("hqdn3d=20.0:15.0:0.0:0.0", new DenoiseFilter(50, -1).GetFilterString());
        Assert.Equal("eq=gamma=3.00", new GammaFilter(5).GetFilterString());
        Assert.Equal("unsharp=5:5:2.00:5:5:1.00", new SharpnessFilter(9).GetFilterString());
    }

    [Fact]
    public void A_background_chromakey_graph_chains_into_the_next_filter()
    {
        var manager = new FilterManager();
        // The path contains an apostrophe in order to exercise quoting inside the movie source.
        manager.AddFilter(new ChromakeyFilter(new SKColor(0, 0, 255), 0.1, 0, "/tmp/o'brien.png"));
        manager.AddFilter(new FlipFilter(horizontal: true, vertical: false));

        // The apostrophe is closed, escaped with backslashes and reopened. The keyed input [ck] is
        // overlaid on the image [bg], and the next filter follows after a comma.
        Assert.Equal(
            @"movie='/tmp/o'\\\''brien.png'[bg];[in]chromakey=0x0000FF:0.1:0[ck];[bg][ck]overlay,hflip",
            manager.GetFilterDescription());
    }

    [Fact]
    public void Gpu_key_filters_leave_no_empty_link_in_the_graph()
    {
        var manager = new FilterManager();
        manager.SetBaseFilter("format=pix_fmts=bgra");
        manager.AddFilter(new ColorKeyFilter(new SKColor(0, 255, 0)));
        // A GPU key filter alone leaves the base filter as the whole description.
        Assert.Equal("format=pix_fmts=bgra", manager.GetFilterDescription());

        manager.AddFilter(new FlipFilter(horizontal: true, vertical: false));
        // Once a CPU filter follows, the base filter no longer appears and only that filter
        // remains.
        Assert.Equal("hflip", manager.GetFilterDescription());
    }

    [Fact]
    public void Chromakey_shader_clears_key_coloured_pixels_of_a_bitmap()
    {
        using var shader = GpuChromakeyShader.Create();
        // Create can return null, so the shader's availability is asserted before use.
        Assert.NotNull(shader);
        using var bitmap = new SKBitmap(new SKImageInfo(2, 1, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.SetPixel(0, 0, new SKColor(0, 255, 0));
        bitmap.SetPixel(1, 0, new SKColor(200, 30, 40));

        shader.ApplyInPlace(bitmap, new SKColor(0, 255, 0));

        // The key-coloured pixel becomes fully transparent, while the other pixel stays opaque
        // with its red channel close to 200.
        Assert.Equal(0, bitmap.GetPixel(0, 0).Alpha);
        Assert.Equal(255, bitmap.GetPixel(1, 0).Alpha);
        Assert.InRange(bitmap.GetPixel(1, 0).Red, 190, 210);
    }
}
