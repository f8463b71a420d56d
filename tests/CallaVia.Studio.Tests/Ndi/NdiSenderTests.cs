/*
 * Drives NdiSender against a fake backend in place of the native library, so the frames and audio
 * it would submit can be inspected directly. Raw BGRA video is copied into two buffers used in
 * turn. Program NV12 video carries timecodes taken from nanosecond timestamps and can be repeated
 * without a new copy. Once program output is in use, raw video is refused. A failed video
 * submission leaves the sender permanently inactive for both video and audio.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Ndi;
using NewTek;
using Xunit;

namespace CallaVia.Studio.Tests.Ndi;

public class NdiSenderTests
{
    /// <summary>
    /// Every test sender is named "Program", gets a runtime that reports itself available, and gets
    /// the supplied fake backend.
    /// </summary>
    private static NdiSender Create(FakeNdiSenderBackend backend) =>
        new("Program", new AvailableNdiRuntime(), null, backend);

    [Fact]
    public void RawVideo_AlternatesTwoCopiedBuffers_AndDisposeDestroysTheSender()
    {
        var backend = new FakeNdiSenderBackend();
        var sender = Create(backend);
        var pixels = new byte[2 * 2 * 4];
        // Pinning keeps the managed array at a fixed address, so the raw pointer handed to the
        // sender stays valid across all three sends.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        var source = handle.AddrOfPinnedObject();
        try
        {
            // Each frame is filled with 1, 2 and then 3, so each captured copy shows whether it
            // was taken at send time.
            for (byte value = 1; value <= 3; value++)
            {
                pixels.AsSpan().Fill(value);
                sender.SendVideoBgra(source, 2, 2, 8);
            }
        }
        finally { handle.Free(); }

        Assert.True(sender.IsActive);
        Assert.Equal(3, backend.Video.Count);
        // The first frame's data pointer differs from the source, so the sender submits its own
        // copy. Frames 0 and 2 share a buffer and frame 1 uses the other one, which shows two
        // buffers used in turn.
        Assert.NotEqual(source, backend.Video[0].p_data);
        Assert.NotEqual(backend.Video[0].p_data, backend.Video[1].p_data);
        Assert.Equal(backend.Video[0].p_data, backend.Video[2].p_data);
        Assert.Equal(new byte[] { 1, 2, 3 }, backend.VideoBytes.Select(bytes => bytes[0]));
        Assert.All(backend.Video, frame =>
        {
            // Raw frames carry long.MaxValue as their timecode, the NDI SDK value that asks the
            // library to synthesize one.
            Assert.Equal(long.MaxValue, frame.timecode);
            Assert.Equal(NDIlib.FourCC_type_e.FourCC_type_BGRA, frame.FourCC);
        });

        sender.Dispose();
        Assert.Equal(1, backend.Destroyed);
        Assert.False(sender.IsActive);
    }

    [Fact]
    public void ProgramVideo_TimecodesAdvanceIn100ns_RepeatsReuseTheFrame_AndRawCannotFollow()
    {
        var backend = new FakeNdiSenderBackend();
        using var sender = Create(backend);
        INdiProgramOutputSender program = sender;
        // A 4x2 NV12 frame with stride 4 needs 8 luma bytes plus 4 bytes of interleaved chroma at
        // half height, so 12 bytes in all.
        var nv12 = Marshal.AllocHGlobal(4 * 2 + 4);
        try
        {
            // A repeat with no program frame sent yet has nothing to reuse, so it throws.
            Assert.Throws<InvalidOperationException>(() => program.RepeatProgramVideoFrame(0));

            // The timestamp is in nanoseconds and the timecode in 100 ns ticks, so 1,000 ns
            // becomes timecode 10.
            program.SendProgramVideoNv12(nv12, 4, 2, 4, 30, 1, 1_000);
            // 1,099 ns truncates to the same 100 ns tick as 1,000 ns.
            Assert.Throws<ArgumentOutOfRangeException>(() => program.RepeatProgramVideoFrame(1_099));
            // At 2,000 ns the repeat becomes timecode 20 and reuses the previous frame's buffer.
            // The send at 3,000 ns becomes 30 and uses a fresh buffer.
            program.RepeatProgramVideoFrame(2_000);
            program.SendProgramVideoNv12(nv12, 4, 2, 4, 30, 1, 3_000);

            Assert.Equal(new long[] { 10, 20, 30 }, backend.Video.Select(frame => frame.timecode));
            Assert.Equal(backend.Video[0].p_data, backend.Video[1].p_data);
            Assert.NotEqual(backend.Video[1].p_data, backend.Video[2].p_data);
            // After program output has started, the raw NV12 entry point throws and adds no frame,
            // so the count stays at 3.
            Assert.Throws<InvalidOperationException>(() => sender.SendVideoNv12(nv12, 4, 2, 4));
            Assert.Equal(3, backend.Video.Count);
        }
        finally { Marshal.FreeHGlobal(nv12); }
    }

    [Fact]
    public void FailedVideoSubmission_QuarantinesTheSender_AndStopsAudio()
    {
        // The fake backend throws this IOException on every video submission until the field is
        // cleared.
        var backend = new FakeNdiSenderBackend { VideoFailure = new IOException("device lost") };
        using var sender = Create(backend);
        var frame = Marshal.AllocHGlobal(16);
        try
        {
            // The backend failure comes back wrapped in InvalidOperationException, and the sender
            // turns inactive.
            var error = Assert.Throws<InvalidOperationException>(() => sender.SendVideoBgra(frame, 2, 2, 8));
            Assert.IsType<IOException>(error.InnerException);
            Assert.False(sender.IsActive);

            // Clearing the fault does not revive the sender. Video still throws, audio is dropped
            // without error, and the backend receives nothing.
            backend.VideoFailure = null;
            Assert.Throws<InvalidOperationException>(() => sender.SendVideoBgra(frame, 2, 2, 8));
            sender.SendAudioInterleaved(new float[4], 2, 48000);
            Assert.Empty(backend.Video);
            Assert.Empty(backend.Audio);
        }
        finally { Marshal.FreeHGlobal(frame); }
    }

    [Fact]
    public void Audio_IsSentPlanar_RawDropsAPartialFrame_ProgramRejectsIt()
    {
        var backend = new FakeNdiSenderBackend();
        using var sender = Create(backend);

        // Five samples on two channels hold two whole frames plus one stray sample. The stray 5 is
        // dropped, and the rest is deinterleaved into channel 0 (1, 3) followed by channel 1 (2,
        // 4).
        sender.SendAudioInterleaved(new[] { 1f, 2f, 3f, 4f, 5f }, 2, 48000);
        Assert.Equal(new[] { 1f, 3f, 2f, 4f }, Assert.Single(backend.Audio));

        // The program audio call is made on a separate sender. Its three samples do not divide
        // into two channels, so it throws instead of trimming.
        using var programSender = Create(new FakeNdiSenderBackend());
        Assert.Throws<ArgumentException>(() =>
            ((INdiProgramOutputSender)programSender).SendProgramAudioInterleaved(new[] { 1f, 2f, 3f }, 2, 48000, 0));
    }
}
