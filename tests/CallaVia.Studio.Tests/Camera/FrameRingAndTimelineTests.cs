/*
 * Exercises three camera pieces. The pinned frame ring hands out write slots, publishes frames
 * under a version number and leases them to readers. The frame timeline turns device sample times
 * and arrival QPC values into timed frames with a confidence level and an epoch. Ring tests go
 * Open, TryBeginWrite, Publish, TryEnterRead, ExitRead, and show that a leased slot blocks the
 * writer and keeps buffers alive after Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core.Media;
using Xunit;

namespace CallaVia.Studio.Tests.Camera;

public class FrameRingAndTimelineTests
{
    /// <summary>
    /// Fills a 16-byte write slot with one byte value, publishes it as a 2x2 frame with stride 8,
    /// and returns the version the ring reports for it.
    /// </summary>
    private static long Publish(PinnedCameraFrameRing ring, byte fill)
    {
        Assert.True(ring.TryBeginWrite(16, out var write));
        Marshal.Copy(Enumerable.Repeat(fill, 16).ToArray(), 0, write.Data, 16);
        Assert.True(ring.Publish(write, 2, 2, 8, 1000, VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied,
            Stopwatch.GetTimestamp()));
        return ring.FrameVersion;
    }

    [Fact]
    public void A_published_frame_is_read_by_its_version_and_buffers_outlive_dispose_until_the_lease_ends()
    {
        // Two slots. The tests below rely on that to make every slot busy with one lease plus the
        // front frame.
        var ring = new PinnedCameraFrameRing(slotCount: 2, maxConcurrentReaders: 2);
        ring.Open(16);
        var version = Publish(ring, 7);

        // A read is granted only for the version just published. Asking for the next, unpublished
        // version fails.
        Assert.True(ring.TryEnterRead(version, out var read));
        Assert.Equal((2, 2, 8), (read.Width, read.Height, read.Stride));
        Assert.Equal(7, Marshal.ReadByte(read.Data, 15));
        Assert.False(ring.TryEnterRead(version + 1, out _));

        // Dispose with a lease still held does not free the pinned buffers. Releasing the last
        // lease does.
        ring.Dispose();
        Assert.False(ring.BuffersReleased);
        ring.ExitRead(read.Identity);
        Assert.True(ring.BuffersReleased);
    }

    [Fact]
    public void The_writer_skips_a_leased_slot_and_drops_when_none_is_free()
    {
        using var ring = new PinnedCameraFrameRing(slotCount: 2, maxConcurrentReaders: 2);
        ring.Open(16);
        var first = Publish(ring, 1);
        Assert.True(ring.TryEnterRead(first, out var held));
        // The second frame goes to slot 1 because slot 0 is still leased by `held`.
        var second = Publish(ring, 2);

        // Slot 0 is leased and slot 1 is the front: no slot is writable.
        Assert.False(ring.TryBeginWrite(16, out _));
        Assert.True(ring.TryEnterRead(second, out var front));
        Assert.Equal(2, Marshal.ReadByte(front.Data));
        // The held lease still sees its own frame's bytes (1), not the newer frame's (2).
        Assert.Equal(1, Marshal.ReadByte(held.Data));
        ring.ExitRead(front.Identity);
        ring.ExitRead(held.Identity);
    }

    [Fact]
    public void The_timeline_calibrates_a_steady_directshow_clock_and_restarts_on_a_jump_back()
    {
        var timeline = new CameraFrameTimeline();
        var frequency = Stopwatch.Frequency;
        var start = Stopwatch.GetTimestamp();
        CameraFrameTiming timing = default;
        // Forty-six samples whose device times advance by a fixed step while arrival times advance
        // by a thirtieth of a second. This steady pair is what lets the timeline calibrate.
        for (var i = 0; i <= 45; i++)
            timing = timeline.ObserveSample(i * 33_333_333L, start + i * frequency / 30, CameraClockKind.Qpc);

        Assert.Equal(CameraTimestampConfidence.RelativeCalibrated, timing.Confidence);
        // The calibrated capture time is never later than the arrival of the last sample.
        Assert.True(timing.CaptureQpc <= start + 45 * frequency / 30);

        // A sample time that jumps back to 0 starts a new epoch and drops the confidence to
        // arrival-only.
        var jumped = timeline.ObserveSample(0, start + 46 * frequency / 30, CameraClockKind.Qpc);
        Assert.NotEqual(timing.Epoch, jumped.Epoch);
        Assert.Equal(CameraTimestampConfidence.ArrivalOnly, jumped.Confidence);
        // A sample time passed with the HostArrivalOnly clock kind is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            timeline.ObserveSample(1, start, CameraClockKind.HostArrivalOnly));
    }

    [Fact]
    public void Telemetry_counts_every_cpu_work_and_rejection_kind()
    {
        // Feeds every CPU-work and rejection enum value once. The test passes as long as no value
        // throws.
        var telemetry = new CameraGpuPathTelemetry();
        foreach (var work in Enum.GetValues<CameraCpuFrameWork>())
            telemetry.RecordCpuWork(work, 10);
        foreach (var rejection in Enum.GetValues<CameraFrameRejection>())
            telemetry.RecordRejectedFrame(rejection);
    }
}
