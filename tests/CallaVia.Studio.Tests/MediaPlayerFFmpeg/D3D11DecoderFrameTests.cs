/*
 * Exercises the D3D11 video path with no native frame or view pool behind it. D3D11VideoFrame
 * slices with a fixed texture handle go through VideoFrameScheduler's late-frame dropping and
 * disposal. Clones keep the texture after the original is disposed. The bi-planar view pool and
 * its telemetry report a typed fallback for missing handles, and static decoder policies choose
 * between failing closed, CPU preview and a shared device. The pool lifetime frees native views
 * only once both the owner and every frame reference are gone.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.MediaPlayer.Interfaces;
using Xunit;

namespace CallaVia.Studio.Tests.MediaPlayerFFmpeg;

public class D3D11DecoderFrameTests
{
    // A decoder slice as D3D11VideoDecoder publishes it, without a native AVFrame or view pool.
    private static unsafe D3D11VideoFrame Slice(double pts, int arrayIndex = 0) => new(
        (nint)0x1000, arrayIndex, 1920, 1080, pts, null, VideoSurfaceDescriptor.SdrNv12Bt709Limited,
        HdrToneMapParameters.Sdr,
        D3D11BiPlanarPlaneViewDescriptor.Unavailable(VideoPixelFormat.Nv12, 1, 1,
            D3D11BiPlanarPlaneViewFallbackReason.ViewPoolUnavailable),
        null);

    [Fact]
    public void SchedulerDropsLateDecoderSlicesAndReleasesThem()
    {
        var ring = new AudioRingBuffer(durationSeconds: 1, sampleRate: 1000, channels: 1);
        var clock = new AudioMasterClock(ring, sampleRate: 1000, channels: 1);
        using var scheduler = new VideoFrameScheduler(clock);
        // Slices at 0, 40, 80, 200 and 500 ms; the first is presented as soon as the clock starts.
        var frames = new[] { Slice(0.0), Slice(0.04), Slice(0.08), Slice(0.2), Slice(0.5) };
        foreach (var frame in frames)
            Assert.True(scheduler.EnqueueFrame(frame));
        clock.Start();
        Assert.Equal(ScheduleAction.Present, scheduler.Tick().Action);

        // 200 ms of audio plays: the two slices left behind are dropped, the due one shown.
        ring.Write(new float[200]);
        ring.Read(new float[200]);
        // At 200 ms the 40 and 80 ms slices are behind the clock and count as dropped, the 200 ms
        // slice is presented, and the 500 ms slice waits.
        Assert.Equal(new ScheduleResult(frames[3], ScheduleAction.Present), scheduler.Tick());
        Assert.Equal(ScheduleAction.Wait, scheduler.Tick().Action);
        Assert.Equal(2, scheduler.FramesDropped);

        scheduler.ProcessDisposeQueue();
        // Once the dispose queue has run, the dropped slices no longer expose a texture, while the
        // presented slice still returns the same handle.
        Assert.False(frames[1].TryGetD3D11Texture(out _, out _));
        Assert.False(frames[2].TryGetD3D11Texture(out _, out _));
        Assert.True(frames[3].TryGetD3D11Texture(out var texture, out _));
        Assert.Equal((nint)0x1000, texture);
    }

    [Fact]
    public void ClonedSliceKeepsTheTextureAfterTheOriginalIsDisposed()
    {
        var original = Slice(1.0, arrayIndex: 3);
        // The clone is taken before disposal. Disposing the original twice is tolerated, and
        // cloning a disposed slice returns null.
        var clone = original.Clone()!;
        original.Dispose();
        original.Dispose();

        Assert.Null(original.Clone());
        // The clone keeps the handle, array index 3 and the NV12 format on its own, until its own
        // Dispose releases them.
        Assert.True(clone.TryGetD3D11Texture(out var texture, out var slice));
        Assert.Equal(((nint)0x1000, 3), (texture, slice));
        Assert.Equal(VideoPixelFormat.Nv12, clone.Format);
        clone.Dispose();
        Assert.False(clone.TryGetD3D11Texture(out _, out _));
    }

    [Fact]
    public void ArraySlicePoolRefusesMissingHandlesWithATypedFallback()
    {
        var telemetry = new MediaArraySliceSrvTelemetry();
        // Fresh telemetry reports Pending before any pool attempt.
        Assert.Equal(D3D11BiPlanarPlaneViewFallbackReason.Pending, telemetry.GetSnapshot().FallbackReason);

        // With zero native handles, TryCreate fails with a non-direct failure whose reason is
        // NullNativeHandle. The telemetry then shows the Fallback route under the generation value
        // 7 that was passed in.
        Assert.False(D3D11BiPlanarPlaneViewPool.TryCreate(0, 0, 7, 2, telemetry, out var pool, out var failure));

        Assert.Null(pool);
        Assert.False(failure.IsDirect);
        Assert.Equal(D3D11BiPlanarPlaneViewFallbackReason.NullNativeHandle, failure.FallbackReason);
        var snapshot = telemetry.GetSnapshot();
        Assert.Equal((D3D11BiPlanarPlaneViewRoute.Fallback, D3D11BiPlanarPlaneViewFallbackReason.NullNativeHandle, 7L),
            (snapshot.Route, snapshot.FallbackReason, snapshot.PoolGeneration));
        // Pending, the initial reason, cannot be recorded as a fallback and throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            telemetry.RecordFallback(7, 2, D3D11BiPlanarPlaneViewFallbackReason.Pending));
    }

    [Fact]
    public void P010FailsClosedWhereNv12FallsBackToACpuPreview()
    {
        // P010 fails closed even with no fallback reason, and so does an unknown format with an
        // unresolved array slice. NV12 with an unavailable view pool does not, and of the two
        // formats only NV12 may use the legacy CPU preview.
        Assert.True(D3D11VideoDecoder.RequiresP010FailClosed(VideoPixelFormat.P010, D3D11BiPlanarPlaneViewFallbackReason.None));
        Assert.True(D3D11VideoDecoder.RequiresP010FailClosed(VideoPixelFormat.Unknown,
            D3D11BiPlanarPlaneViewFallbackReason.ArraySliceUnresolved));
        Assert.False(D3D11VideoDecoder.RequiresP010FailClosed(VideoPixelFormat.Nv12,
            D3D11BiPlanarPlaneViewFallbackReason.ViewPoolUnavailable));
        Assert.True(D3D11VideoDecoder.CanUseLegacyCpuPreview(VideoPixelFormat.Nv12));
        Assert.False(D3D11VideoDecoder.CanUseLegacyCpuPreview(VideoPixelFormat.P010));
        // With the first flag false the shared device is refused even though the other two are
        // true; with it true and the second false, the device is allowed.
        Assert.False(D3D11VideoDecoder.CanUseSharedDevice(false, true, true));
        Assert.True(D3D11VideoDecoder.CanUseSharedDevice(true, false, true));
    }

    [Fact]
    public void ArraySlicePoolLifetimeFreesNativeViewsOnceOwnerAndFramesAreGone()
    {
        var telemetry = new MediaArraySliceSrvTelemetry();
        int disposals = 0;
        // The callback counts how many times the native views are disposed.
        var lifetime = new MediaArraySlicePoolLifetime(telemetry, 1, 1, () => disposals++);
        Assert.True(lifetime.TryAcquireFrameReference());

        // With a frame reference still held, retiring the owner twice disposes nothing, but no new
        // frame reference can be taken.
        lifetime.RetireOwner();
        lifetime.RetireOwner();
        Assert.Equal(0, disposals);
        Assert.False(lifetime.TryAcquireFrameReference());

        // Releasing the last reference after the owner has retired disposes the views once and
        // bumps PoolDisposeCount. A further release is an underflow: it throws
        // InvalidOperationException and is counted.
        lifetime.ReleaseFrameReference();
        Assert.Equal(1, disposals);
        Assert.Equal(1, telemetry.GetSnapshot().PoolDisposeCount);
        Assert.Throws<InvalidOperationException>(lifetime.ReleaseFrameReference);
        Assert.Equal(1, telemetry.GetSnapshot().ReferenceUnderflowCount);
    }
}
