/*
 * Tests how DirectShow deliveries become published frames. ProcessFrame takes a raw sample,
 * removes row padding, reorders YV12 chroma into I420, widens bottom-up RGB24 into top-down opaque
 * BGRA, and drops short or unadmitted samples before FrameCaptured fires. The layout helpers work
 * out a source stride from the sample length, or give a rejection reason when they cannot.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Core.Media;
using FFmpeg.AutoGen;
using VideoFormat = NetLibDirectshowCapture.VideoFormat;
using Xunit;

namespace CallaVia.Studio.Tests.CameraWindows;

public class DirectShowFrameTests
{
    /// <summary>
    /// A source whose ring is sized for the requested format; off Windows the graph itself does
    /// not start, and the frames are handed in as the capture callback would.
    /// </summary>
    private static DirectShowVideoSource Opened(AVPixelFormat format, int width, int height, List<byte[]> frames, int frameBytes)
    {
        var source = new DirectShowVideoSource(new Device { Name = "cam", Path = "usb#cam" },
            new Format { PixelFormat = format, Width = width, Height = height, MaxFPS = 30 });
        // Copies exactly the tight frame size from the callback pointer, so any padding left in a
        // published frame would show up as wrong bytes.
        source.FrameCaptured += (data, _, _, _, _, _) =>
        {
            var copy = new byte[frameBytes];
            Marshal.Copy(data, copy, 0, frameBytes);
            frames.Add(copy);
        };
        source.Start();
        return source;
    }

    private static unsafe void Deliver(DirectShowVideoSource source, VideoFormat format, byte[] sample, bool cyFlip = false)
    {
        // Pins the array so ProcessFrame can take its pointer.
        fixed (byte* bytes = sample)
            source.ProcessFrame(format, bytes, sample.Length, startTime: 333_333, cyFlip);
    }

    [Fact]
    public void A_padded_YV12_delivery_is_published_as_tight_I420_with_its_chroma_planes_in_U_V_order()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows Start opens the real device.");
        var frames = new List<byte[]>();
        // A tight 4x2 I420 frame is 8 luma bytes plus 2 U and 2 V, 12 bytes in all.
        using var source = Opened(AVPixelFormat.AV_PIX_FMT_YUV420P, 4, 2, frames, 12);
        // Stride 8 for a 4x2 frame: two padded luma rows, then V (4 bytes) and U (4 bytes).
        byte[] sample =
        [
            1, 2, 3, 4, 0, 0, 0, 0,
            5, 6, 7, 8, 0, 0, 0, 0,
            90, 91, 0, 0,
            80, 81, 0, 0,
        ];
        Deliver(source, VideoFormat.YV12, sample);

        // Luma loses its row padding, each chroma plane keeps 2 of its 4 bytes, and U (80, 81) now
        // comes before V (90, 91).
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 80, 81, 90, 91], Assert.Single(frames));
        Assert.Equal(1, source.FrameCount);
    }

    [Fact]
    public void A_bottom_up_RGB24_delivery_is_widened_to_top_down_opaque_BGRA()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows Start opens the real device.");
        const int width = 8;
        var frames = new List<byte[]>();
        // The published BGRA frame is 8 * 2 * 4 = 64 bytes.
        using var source = Opened(AVPixelFormat.AV_PIX_FMT_BGRA, width, 2, frames, width * 2 * 4);
        // Each RGB24 row is 8 * 3 = 24 bytes, already a multiple of 4, so the sample has no row
        // padding.
        var sample = new byte[width * 3 * 2];
        for (int i = 0; i < sample.Length; i++) sample[i] = (byte)(i + 1);
        Deliver(source, VideoFormat.RGB24, sample);

        var frame = Assert.Single(frames);
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < width; x++)
            {
                // The sample is bottom-up, so output row y comes from sample row 1 - y.
                int source0 = ((1 - y) * width + x) * 3;
                int target = (y * width + x) * 4;
                Assert.Equal(new[] { sample[source0], sample[source0 + 1], sample[source0 + 2], (byte)0xFF },
                    frame[target..(target + 4)]);
            }

        // With the flip flag set the rows are already top-down.
        Deliver(source, VideoFormat.RGB24, sample, cyFlip: true);
        // With cyFlip set, the first output pixel starts with the first sample bytes.
        Assert.Equal(sample[0..3], frames[1][0..3]);
    }

    [Fact]
    public void A_short_or_unadmitted_delivery_is_dropped_without_a_frame()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows Start opens the real device.");
        var frames = new List<byte[]>();
        using var source = Opened(AVPixelFormat.AV_PIX_FMT_YUV420P, 4, 2, frames, 12);
        // Eleven bytes is one short of the 12 a 4x2 I420 frame needs.
        Deliver(source, VideoFormat.I420, new byte[11]);
        Deliver(source, VideoFormat.Unknown, new byte[64]);
        Assert.Empty(frames);
        // Dropped samples do not count as frames.
        Assert.Equal(0, source.FrameCount);
    }

    [Fact]
    public void Source_strides_are_recovered_from_the_sample_length()
    {
        // 640x480 I420 with rows padded to 704: the three planes fix the stride.
        Assert.True(DirectShowFrameLayout.TryInferPlanar420Stride(704 * 480 * 3 / 2, 640, 480, out int planar));
        Assert.Equal(704, planar);
        // A length no single stride explains is read as the packed frame plus a tail.
        Assert.True(DirectShowFrameLayout.TryInferPlanar420Stride(640 * 480 * 3 / 2 + 7, 640, 480, out planar));
        Assert.Equal(640, planar);
        // 307200 bytes is less than the 460800 a tight frame needs.
        Assert.False(DirectShowFrameLayout.TryInferPlanar420Stride(640 * 480, 640, 480, out _));
        Assert.False(DirectShowFrameLayout.TryInferPlanar420Stride(100, 5, 4, out _));

        // 967680 / 720 = 1344, so each 1280-pixel row carries padding up to 1344.
        Assert.True(DirectShowFrameLayout.TryInferPackedStride(967_680, 1280, 720, out int packed));
        Assert.Equal(1344, packed);
        // Five bytes past the tight size are treated as a tail, not as padding.
        Assert.True(DirectShowFrameLayout.TryInferPackedStride(1280 * 720 + 5, 1280, 720, out packed));
        Assert.Equal(1280, packed);
        // One row short of the frame fails.
        Assert.False(DirectShowFrameLayout.TryInferPackedStride(1280 * 719, 1280, 720, out _));

        // RGB24 keeps its DIB row padding; a short sample and an odd size are told apart.
        Assert.True(DirectShowRawFrameCopy.TryResolveSourceStride(VideoFormat.RGB24, 8 * 2, 2, 2, out int rgb, out _));
        Assert.Equal(8, rgb);
        // A 4x2 UYVY frame needs 16 bytes, so 15 is a malformed layout.
        Assert.False(DirectShowRawFrameCopy.TryResolveSourceStride(VideoFormat.UYVY, 15, 4, 2, out _, out var rejection));
        Assert.Equal(CameraFrameRejection.MalformedLayout, rejection);
        // A width of 3 cannot be stored in YUY2, which is reported as invalid dimensions.
        Assert.False(DirectShowRawFrameCopy.TryResolveSourceStride(VideoFormat.YUY2, 64, 3, 2, out _, out rejection));
        Assert.Equal(CameraFrameRejection.DimensionsInvalid, rejection);
        // MJPG is not admitted on this raw-copy path.
        Assert.False(DirectShowRawFrameCopy.TryResolveSourceStride(VideoFormat.MJPG, 64, 4, 2, out _, out rejection));
        Assert.Equal(CameraFrameRejection.FormatNotAdmitted, rejection);
        Assert.Equal(VideoPixelFormat.Uyvy, DirectShowRawFrameCopy.StorageFormatOf(VideoFormat.HDYC));
    }
}
