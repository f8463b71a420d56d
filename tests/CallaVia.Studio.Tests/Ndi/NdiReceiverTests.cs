/*
 * Drives NdiReceiver through FakeNdiReceiverBackend, with scripted capture steps that point at
 * native buffers allocated here. The tests check four things. BGRA video is premultiplied and
 * handed out as a single lease whose release is idempotent and bound to its token. A null native
 * handle fails construction with a typed error. Malformed or unsupported video is freed without
 * being published. Audio is interleaved, brought to 48 kHz stereo, and reports a gap after a
 * source change. Each test frees its native buffers in finally.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Ndi;
using NewTek;
using Xunit;

namespace CallaVia.Studio.Tests.Ndi;

public class NdiReceiverTests
{
    /// <summary>
    /// Builds a receiver for the source HOST (Camera) with the default config, the given frame
    /// callback and the scripted backend.
    /// </summary>
    private static NdiReceiver Create(FakeNdiReceiverBackend backend, Action? onFrame = null) =>
        new(new NdiSourceInfo("HOST (Camera)"), new NdiReceiverConfig(), null, onFrame, backend);

    /// <summary>
    /// Returns a step that fills the video struct with the given size, stride, format and buffer,
    /// plus a fixed 30/1 frame rate and timecode 1234, and reports a video frame.
    /// </summary>
    private static FakeNdiReceiverBackend.Step Video(nint data, int width, int height, int stride,
        NDIlib.FourCC_type_e fourCC) =>
        (ref NDIlib.video_frame_v2_t video, ref NDIlib.audio_frame_v2_t _) =>
        {
            video = new NDIlib.video_frame_v2_t
            {
                xres = width, yres = height, line_stride_in_bytes = stride, FourCC = fourCC, p_data = data,
                frame_rate_N = 30, frame_rate_D = 1, timecode = 1234
            };
            return NDIlib.frame_type_e.frame_type_video;
        };

    /// <summary>
    /// Returns a step that reports an audio frame. The channel stride is samples * 4 bytes, one
    /// float per sample, so the channels lie one after another in the buffer.
    /// </summary>
    private static FakeNdiReceiverBackend.Step Audio(nint data, int sampleRate, int channels, int samples) =>
        (ref NDIlib.video_frame_v2_t _, ref NDIlib.audio_frame_v2_t audio) =>
        {
            audio = new NDIlib.audio_frame_v2_t
            {
                sample_rate = sampleRate, no_channels = channels, no_samples = samples, p_data = data,
                channel_stride_in_bytes = samples * 4
            };
            return NDIlib.frame_type_e.frame_type_audio;
        };

    [Fact]
    public void VideoFrame_IsLeasedPremultiplied_AndAReleaseRepeatedOrFromACopyIsIgnored()
    {
        var backend = new FakeNdiReceiverBackend();
        var pixels = Marshal.AllocHGlobal(8);
        try
        {
            // Two BGRA pixels: the first has alpha 128, so premultiplying gives 200*128/255 = 100,
            // 100 becomes 50 and 50 becomes 25. The opaque second pixel is unchanged.
            Marshal.Copy(new byte[] { 200, 100, 50, 128, 10, 20, 30, 255 }, 0, pixels, 8);
            backend.Enqueue(Video(pixels, 2, 1, 8, NDIlib.FourCC_type_e.FourCC_type_BGRA));
            using var published = new ManualResetEventSlim();
            // The frame callback sets the event, so the wait ends once the frame has been
            // published.
            var receiver = Create(backend, published.Set);
            Assert.True(published.Wait(5000, TestContext.Current.CancellationToken));

            Assert.True(receiver.TryAcquireLatestVideo(out var lease));
            var copy = lease;
            var bytes = new byte[8];
            Marshal.Copy(lease.Data, bytes, 0, 8);
            Assert.Equal(new byte[] { 100, 50, 25, 128, 10, 20, 30, 255 }, bytes);
            Assert.Equal((NdiVideoFrameFormat.Bgra, 2, 1, 8), (lease.Format, lease.Width, lease.Height, lease.Stride));
            // The timing carries timecode 1234 and the 30/1 rate from the step.
            Assert.Equal(new NdiVideoFrameTiming(1234, 0, 30, 1), lease.Timing);
            // Only one lease at a time.
            Assert.False(receiver.TryAcquireLatestVideo(out _));

            // The second Dispose of the same lease is ignored; the first one already freed the
            // slot.
            lease.Dispose();
            lease.Dispose();
            Assert.True(receiver.TryAcquireLatestVideo(out var second));
            // The copy carries the first lease's token: its release must not end the second lease.
            copy.Dispose();
            // The second lease is still held, so another acquire fails.
            Assert.False(receiver.TryAcquireLatestVideo(out _));
            second.Dispose();
            Assert.True(receiver.TryAcquireLatestVideo(out var third));
            third.Dispose();

            // Disposing the receiver frees the one native frame it held and destroys the instance
            // once, and acquiring afterwards fails.
            receiver.Dispose();
            Assert.Equal(1, backend.FreedVideo);
            Assert.Equal(1, backend.Destroyed);
            Assert.False(receiver.TryAcquireLatestVideo(out _));
        }
        finally { Marshal.FreeHGlobal(pixels); }
    }

    [Fact]
    public void NativeCreateReturningNull_FailsConstruction()
    {
        // Handle 0 makes Create return a null handle, and the exception reports that failure kind
        // along with the source name.
        var backend = new FakeNdiReceiverBackend { Handle = 0 };
        var error = Assert.Throws<NdiReceiverInitializationException>(() => Create(backend));
        Assert.Equal(NdiReceiverInitializationFailure.NativeCreateReturnedNull, error.Failure);
        Assert.Equal("HOST (Camera)", error.SourceName);
    }

    [Fact]
    public void UnusableVideoFrames_AreFreedButNeverPublished()
    {
        var backend = new FakeNdiReceiverBackend();
        var pixels = Marshal.AllocHGlobal(64);
        try
        {
            backend.Enqueue(Video(pixels, 3, 2, 8, NDIlib.FourCC_type_e.FourCC_type_UYVY)); // odd UYVY width
            backend.Enqueue(Video(pixels, 4, 2, 8, NDIlib.FourCC_type_e.FourCC_type_BGRA)); // stride < 4 * width
            backend.Enqueue(Video(pixels, 2, 2, 8, NDIlib.FourCC_type_e.NDIlib_FourCC_video_type_NV12));
            using var receiver = Create(backend);
            // All three steps must have been captured before the counters are read.
            Assert.True(backend.WaitDrained());

            Assert.False(receiver.TryAcquireLatestVideo(out _));
            var diagnostics = receiver.Diagnostics;
            // Each of the three is counted as rejected and freed, and none as published. For the
            // BGRA frame, stride 8 is half of the 4 * 4 = 16 bytes a row of four pixels needs.
            Assert.Equal(3, diagnostics.RejectedVideoFrames);
            Assert.Equal(3, diagnostics.FreedVideoFrames);
            Assert.Equal(0, diagnostics.PublishedVideoFrames);
        }
        finally { Marshal.FreeHGlobal(pixels); }
    }

    [Fact]
    public void Audio_IsInterleavedAt48kHz_AndASourceChangeReportsADiscontinuity()
    {
        var backend = new FakeNdiReceiverBackend();
        var stereo = Marshal.AllocHGlobal(16);
        var mono = Marshal.AllocHGlobal(8);
        try
        {
            // The stereo buffer holds channel 0 as 0.1 and 0.2, followed by channel 1 as 0.3 and
            // 0.4.
            Marshal.Copy(new[] { 0.1f, 0.2f, 0.3f, 0.4f }, 0, stereo, 4);
            Marshal.Copy(new[] { 0f, 1f }, 0, mono, 2);
            backend.Enqueue(Audio(stereo, 48000, 2, 2));
            using var receiver = Create(backend);
            Assert.True(backend.WaitDrained());

            var buffer = new float[16];
            Assert.Equal(4, receiver.TryReadAudio(buffer, out var gap));
            Assert.False(gap);
            // Two stereo samples come out as four interleaved floats: 0.1, 0.3, 0.2, 0.4.
            Assert.Equal(new[] { 0.1f, 0.3f, 0.2f, 0.4f }, buffer[..4]);
            Assert.True(receiver.IsAudioActive);

            // 24 kHz mono is doubled in rate by interpolation and copied to both channels.
            backend.Enqueue(Audio(mono, 24000, 1, 2));
            Assert.True(backend.WaitDrained());
            Assert.Equal(8, receiver.TryReadAudio(buffer, out gap));
            // Two mono samples at 24 kHz become four 48 kHz samples, 0, 0.5, 1 and 1, each written
            // to both channels, which makes eight floats.
            Assert.Equal(new[] { 0f, 0f, 0.5f, 0.5f, 1f, 1f, 1f, 1f }, buffer[..8]);

            // The stereo audio queued before the source change is dropped. The next read returns
            // nothing and reports the gap, and the read after that reports no gap.
            backend.Enqueue(Audio(stereo, 48000, 2, 2));
            backend.Enqueue((ref NDIlib.video_frame_v2_t _, ref NDIlib.audio_frame_v2_t _) =>
                NDIlib.frame_type_e.frame_type_source_change);
            Assert.True(backend.WaitDrained());
            Assert.Equal(0, receiver.TryReadAudio(buffer, out gap));
            Assert.True(gap);
            Assert.Equal(0, receiver.TryReadAudio(buffer, out gap));
            Assert.False(gap);
        }
        finally
        {
            Marshal.FreeHGlobal(stereo);
            Marshal.FreeHGlobal(mono);
        }
    }
}
