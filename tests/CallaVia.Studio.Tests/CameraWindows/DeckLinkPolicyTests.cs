/*
 * Covers DeckLinkFormatPolicy and related helpers. StartMode picks an input mode by size, frame
 * rate, scan type, bit depth, connector or explicit mode id. NextPixelFormat and RequiresRestart
 * react to format-change events. EnableFailure builds the error text. DeckLinkColour decides the
 * colour range and matrix, and DeckLinkFrameIngest sizes and stores 8-bit YUV frames. Modes are
 * built by a local helper, so each case shows exactly which flags a mode carries.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;
using Xunit;

namespace CallaVia.Studio.Tests.CameraWindows;

public class DeckLinkPolicyTests
{
    private const uint Progressive = (uint)BMDFieldDominance.ProgressiveFrame;
    private const uint Upper = (uint)BMDFieldDominance.UpperFieldFirst;

    /// <summary>
    /// Builds a mode whose frame rate is scale / duration. By default the mode offers 8-bit YUV on
    /// SDI and no 10-bit YUV connection.
    /// </summary>
    private static DeckLinkInputMode Mode(uint id, int width, int height, long duration, long scale, uint field,
        CameraVideoConnection yuv8 = CameraVideoConnection.Sdi, CameraVideoConnection yuv10 = CameraVideoConnection.None) =>
        new(id, $"{width}x{height}", width, height, duration, scale, field, 0, yuv8, CameraVideoConnection.Sdi, yuv10);

    private static readonly DeckLinkInputMode Ntsc = Mode((uint)BMDDisplayMode.NTSC, 720, 486, 1001, 30000, (uint)BMDFieldDominance.LowerFieldFirst);
    private static readonly DeckLinkInputMode Hd1080i = Mode(0x48693539, 1920, 1080, 1001, 30000, Upper);
    private static readonly DeckLinkInputMode Hd1080p = Mode((uint)BMDDisplayMode.HD1080p5994, 1920, 1080, 1001, 60000, Progressive);
    private static readonly DeckLinkInputMode Hd1080p2997 = Mode(0x48703239, 1920, 1080, 1001, 30000, Progressive,
        yuv10: CameraVideoConnection.Sdi);

    [Fact]
    public void The_start_mode_matches_size_and_rate_prefers_progressive_and_falls_back_to_NTSC_under_detection()
    {
        IReadOnlyList<DeckLinkInputMode> modes = [Hd1080p, Hd1080i, Ntsc, Hd1080p2997];

        // 29.97 matches 30000/1001, and only the progressive mode at that rate wins over the
        // interlaced one.
        Assert.Equal(Hd1080p2997, DeckLinkFormatPolicy.StartMode(modes, false, 1920, 1080, 29.97, tenBit: false));
        // 59.94 matches 60000/1001.
        Assert.Equal(Hd1080p, DeckLinkFormatPolicy.StartMode(modes, false, 1920, 1080, 59.94, tenBit: false));
        // Without a rate the progressive modes beat the interlaced one, the lower mode id first.
        Assert.Equal(Hd1080p2997, DeckLinkFormatPolicy.StartMode([Hd1080i, Hd1080p, Hd1080p2997], false, 1920, 1080, 0, false));
        // Under detection, a size no mode has falls back to NTSC.
        Assert.Equal(Ntsc, DeckLinkFormatPolicy.StartMode(modes, true, 3840, 2160, 25, tenBit: false));
        // Without detection, the same unmatched size still yields a mode, here Hd1080p.
        Assert.Equal(Hd1080p, DeckLinkFormatPolicy.StartMode(modes, false, 3840, 2160, 25, tenBit: false));
        // Ten-bit capture only takes modes the board offers in 10-bit YUV, and a connector it lacks offers none.
        Assert.Equal(Hd1080p2997, DeckLinkFormatPolicy.StartMode(modes, false, 0, 0, 0, tenBit: true));
        // No mode offers an HDMI connection, so nothing is chosen.
        Assert.Null(DeckLinkFormatPolicy.StartMode(modes, false, 0, 0, 0, false, CameraVideoConnection.Hdmi));
    }

    [Fact]
    public void An_explicit_mode_id_is_strict_about_dominance_and_rate()
    {
        IReadOnlyList<DeckLinkInputMode> modes = [Hd1080p, Hd1080i];
        // An explicit id is accepted when its dominance and rate agree with the mode.
        Assert.Equal(Hd1080i, DeckLinkFormatPolicy.StartMode(modes, false, 0, 0, 0, false, modeId: Hd1080i.Mode,
            fieldDominance: Upper, frameRateNumerator: 30000, frameRateDenominator: 1001));
        // A dominance that disagrees with the mode rejects it even though the id matches.
        Assert.Null(DeckLinkFormatPolicy.StartMode(modes, false, 1920, 1080, 0, false, modeId: Hd1080i.Mode,
            fieldDominance: Progressive));
        // An id that is not in the list gives no mode, whatever the size.
        Assert.Null(DeckLinkFormatPolicy.StartMode(modes, false, 1920, 1080, 0, false, modeId: 0x12345678));
    }

    [Fact]
    public void A_colourspace_change_picks_the_pixel_format_and_decides_whether_to_restart()
    {
        var colour = BMDVideoInputFormatChangedEvents.ColorspaceChanged;
        var yuv10 = BMDDetectedVideoInputFormatFlags.YCbCr422 | BMDDetectedVideoInputFormatFlags.Depth10Bit;

        // An RGB 4:4:4 signal switches capture to 8-bit BGRA.
        Assert.Equal(BMDPixelFormat.Format8BitBGRA, DeckLinkFormatPolicy.NextPixelFormat(
            colour, BMDDetectedVideoInputFormatFlags.RGB444, BMDPixelFormat.Format8BitYUV, true));
        // The last argument allows ten-bit. With it true, 10-bit YUV flags select 10-bit YUV.
        Assert.Equal(BMDPixelFormat.Format10BitYUV, DeckLinkFormatPolicy.NextPixelFormat(colour, yuv10, BMDPixelFormat.Format8BitYUV, true));
        // With ten-bit disallowed, the same flags give 8-bit YUV.
        Assert.Equal(BMDPixelFormat.Format8BitYUV, DeckLinkFormatPolicy.NextPixelFormat(colour, yuv10, BMDPixelFormat.Format8BitBGRA, false));
        // A 12-bit YUV signal is captured as 10-bit YUV.
        Assert.Equal(BMDPixelFormat.Format10BitYUV, DeckLinkFormatPolicy.NextPixelFormat(
            colour, BMDDetectedVideoInputFormatFlags.YCbCr422 | BMDDetectedVideoInputFormatFlags.Depth12Bit, BMDPixelFormat.Format8BitYUV, true));
        // Without a colourspace event the pixel format stays, whatever the flags say.
        Assert.Equal(BMDPixelFormat.Format8BitYUV, DeckLinkFormatPolicy.NextPixelFormat(
            BMDVideoInputFormatChangedEvents.DisplayModeChanged, BMDDetectedVideoInputFormatFlags.RGB444, BMDPixelFormat.Format8BitYUV, true));

        // A colourspace event that leaves the pixel format unchanged needs no restart. One that
        // changes the format does.
        Assert.False(DeckLinkFormatPolicy.RequiresRestart(colour, BMDPixelFormat.Format8BitYUV, BMDPixelFormat.Format8BitYUV));
        Assert.True(DeckLinkFormatPolicy.RequiresRestart(colour, BMDPixelFormat.Format8BitYUV, BMDPixelFormat.Format8BitBGRA));
        // A display-mode change always restarts, even with the same pixel format.
        Assert.True(DeckLinkFormatPolicy.RequiresRestart(BMDVideoInputFormatChangedEvents.DisplayModeChanged,
            BMDPixelFormat.Format8BitYUV, BMDPixelFormat.Format8BitYUV));
    }

    [Fact]
    public void An_input_that_will_not_enable_is_explained_by_its_HRESULT()
    {
        // The text includes the HRESULT in parentheses, names the connector, and ends with the
        // given explanation.
        string denied = DeckLinkFormatPolicy.EnableFailure("Mini", unchecked((int)0x80070005), "1080p29.97", "8-bit YUV", "SDI",
            "занят другой программой.");
        Assert.Contains("(0x80070005)", denied);
        Assert.Contains("на входе SDI", denied);
        Assert.EndsWith("занят другой программой.", denied);

        // An empty connector leaves out the connector phrase, but the code is still shown.
        string other = DeckLinkFormatPolicy.EnableFailure("Mini", unchecked((int)0x80004001), "1080p29.97", "8-bit YUV", "", "x");
        Assert.DoesNotContain("на входе", other);
        Assert.Contains("(0x80004001)", other);
    }

    [Fact]
    public void Colour_follows_the_options_then_the_pixel_format_mode_flags_and_height()
    {
        var auto = CameraCaptureOptions.Default;
        // The pair's first value follows the range (true for full) and its second the matrix (true
        // for 709), as the forced cases show. In auto mode, BGRA gives full range.
        Assert.Equal((true, true), DeckLinkColour.Resolve(auto, 0, 1080, BMDPixelFormat.Format8BitBGRA));
        Assert.Equal((false, true), DeckLinkColour.Resolve(auto, 0, 720, BMDPixelFormat.Format8BitYUV));
        // In auto mode, YUV at 576 lines gives the 601 matrix.
        Assert.Equal((false, false), DeckLinkColour.Resolve(auto, 0, 576, BMDPixelFormat.Format10BitYUV));
        // The mode's Rec601 flag overrides the height-based choice at 1080.
        Assert.Equal((false, false), DeckLinkColour.Resolve(auto, BMDDisplayModeFlags.ColorspaceRec601, 1080, BMDPixelFormat.Format8BitYUV));
        Assert.Equal((false, true), DeckLinkColour.Resolve(auto, BMDDisplayModeFlags.ColorspaceRec2020, 486, BMDPixelFormat.Format8BitYUV));

        // Explicit range and matrix options win over the mode flags, the height and the pixel
        // format.
        var forced = auto with { ColorRange = "partial", ColorSpace = "601" };
        Assert.Equal((false, false), DeckLinkColour.Resolve(forced, BMDDisplayModeFlags.ColorspaceRec709, 2160, BMDPixelFormat.Format8BitBGRA));
        Assert.Equal((true, true), DeckLinkColour.Resolve(auto with { ColorRange = "full", ColorSpace = "709" }, 0, 480, BMDPixelFormat.Format8BitYUV));
    }

    [Fact]
    public void Eight_bit_YUV_frames_are_stored_in_the_SDK_UYVY_byte_order()
    {
        Assert.Equal(CallaVia.Studio.Core.Media.VideoPixelFormat.Uyvy, DeckLinkFrameIngest.StorageOf(BMDPixelFormat.Format8BitYUV));
        // 8-bit YUV takes 2 bytes per pixel: 1920 * 2 = 3840 bytes per row, times 1080 rows.
        Assert.Equal(3840 * 1080, DeckLinkFrameIngest.FrameBytes(BMDPixelFormat.Format8BitYUV, 1920, 1080));
    }
}
