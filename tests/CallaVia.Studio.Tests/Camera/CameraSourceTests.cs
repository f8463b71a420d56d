/*
 * Covers camera-source plumbing without real hardware or FFmpeg libraries. The tests cover listing
 * and opening devices without FFmpeg, the process-wide device availability check, and factory
 * ordering by ownership, backend preference and exclusions. They also cover the mapping of V4L2
 * pixel formats to FFmpeg input names, CameraFormat equality within a frame-rate tolerance, and
 * the background snapshot store. The Factory stub never creates a source, so it serves only the
 * ordering and availability tests.
 */
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Sources;
using Xunit;

namespace CallaVia.Studio.Tests.Camera;

// The device check is process-wide: a camera factory built by another test replaces it.
[Collection(App.AppProfileCollection.Name)]
public class CameraSourceTests
{
    /// <summary>
    /// A stub factory that owns a device only when the device's Path equals owned; with owned left
    /// null it matches only a device whose Path is also null.
    /// </summary>
    private sealed class Factory(CameraCaptureBackend backend, int priority, string? owned = null) : ICameraSourceFactory
    {
        public int Priority => priority;
        public CameraCaptureBackend Backend => backend;
        public CameraCaptureSettings SupportedSettings => CameraCaptureSettings.None;
        public bool OwnsDevice(Device device) => device.Path == owned;
        public INativeCameraSource? TryCreate(Device device, Format? format) => null;
    }

    [Fact]
    public void No_cameras_are_listed_without_ffmpeg()
    {
        // Without FFmpeg the device list is empty instead of throwing.
        Assert.Equal([], FFmpegCameraManager.GetCameraDevices());
    }

    [Fact]
    public void Opening_a_camera_without_ffmpeg_reports_the_loss_and_stops_cleanly()
    {
        var lost = new TaskCompletionSource<string>();
        using var capture = new CameraVideoCapture(new Device { Name = "cam", Path = "/dev/video-test" });
        // The loss message is captured through the event, because the capture reports the failure
        // rather than throwing from StartCapture.
        capture.DeviceLost += message => lost.TrySetResult(message);

        capture.StartCapture();

        // FFmpeg's binding reports the missing libraries as unsupported, which ends capture
        // without reconnect attempts.
        Assert.True(lost.Task.Wait(TimeSpan.FromSeconds(10)));
        // The message must not announce a reconnect, showing that an unsupported environment ends
        // capture at once.
        Assert.DoesNotContain("Reconnecting", lost.Task.Result);
        // The loss is raised just before the loop returns, so the drain may still see it running.
        Assert.Contains(capture.StopCaptureAndDrain().Kind,
            new[] { CameraCaptureTerminationKind.Completed, CameraCaptureTerminationKind.Cancelled });
    }

    [Fact]
    public void A_registered_device_check_refuses_a_taken_device_before_any_factory_runs()
    {
        // The registered check throws for one path only and stays registered after the test ends.
        CameraSourceRegistry.RegisterDeviceAvailabilityCheck((path, _) =>
        {
            if (path == "/dev/taken") throw new InvalidOperationException("taken");
        });
        var taken = new Device { Name = "taken", Path = "/dev/taken" };

        Assert.Throws<InvalidOperationException>(() =>
            CameraSourceRegistry.CreateSources([new Factory(CameraCaptureBackend.FFmpeg, 1)], taken, new Format(),
                CameraCaptureBackend.Auto).ToList());
        // Starting a capture directly also refuses the taken device.
        Assert.Throws<InvalidOperationException>(() => new CameraVideoCapture(taken).StartCapture());
    }

    [Fact]
    public void An_owning_factory_takes_its_device_and_a_preference_moves_its_backend_first()
    {
        var deckLink = new Factory(CameraCaptureBackend.DeckLink, 110, owned: "decklink://0");
        var mf = new Factory(CameraCaptureBackend.MediaFoundation, 90);
        var dshow = new Factory(CameraCaptureBackend.DirectShow, 100);
        ICameraSourceFactory[] all = [deckLink, dshow, mf];

        // A device owned by the DeckLink factory gets only that factory, even though
        // MediaFoundation is preferred.
        Assert.Equal([deckLink], CameraSourceRegistry.Order(all, new Device { Path = "decklink://0" }, CameraCaptureBackend.MediaFoundation));
        // Excluding the owner leaves an owned device with no factory at all, with no fall back to
        // the others.
        Assert.Empty(CameraSourceRegistry.Order(all, new Device { Path = "decklink://0" }, CameraCaptureBackend.Auto, [CameraCaptureBackend.DeckLink]));
        // For an unowned device the preferred MediaFoundation factory comes first, and the rest
        // follow by descending priority: DeckLink 110, then DirectShow 100.
        Assert.Equal([mf, deckLink, dshow], CameraSourceRegistry.Order(all, new Device { Path = "usb" }, CameraCaptureBackend.MediaFoundation));
        // With DirectShow excluded, Auto orders DeckLink 110 before MediaFoundation 90; owning one
        // device does not keep a factory from serving others.
        Assert.Equal([deckLink, mf], CameraSourceRegistry.Order(all, new Device { Path = "usb" }, CameraCaptureBackend.Auto, [CameraCaptureBackend.DirectShow]));
    }

    [Fact]
    public void V4l2_formats_that_ffmpeg_cannot_keep_apart_are_refused()
    {
        Assert.Equal("yuyv422", V4L2CaptureFormat.GetFfmpegInputFormat(0x56595559));
        Assert.Equal("mjpeg", V4L2CaptureFormat.GetFfmpegInputFormat(0x47504A4D));
        Assert.Throws<NotSupportedException>(() => V4L2CaptureFormat.GetFfmpegInputFormat(0x30313050));
        // This refusal's message names YV12, so the caller learns which format was refused.
        var yv12 = Assert.Throws<NotSupportedException>(() => V4L2CaptureFormat.GetFfmpegInputFormat(0x32315659));
        Assert.Contains("YV12", yv12.Message);
        // The code mapped to yuyv422 above, opened as raw video in NV12, is a mismatch, so
        // validation after opening throws.
        Assert.Throws<InvalidOperationException>(() =>
            V4L2CaptureFormat.ValidateOpened(0x56595559, global::FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_RAWVIDEO,
                global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_NV12));
    }

    [Fact]
    public void Formats_equal_within_the_frame_rate_tolerance_are_one_set_entry()
    {
        var a = new CameraFormat { Width = 1280, Height = 720, FrameRate = 30.0 };
        var b = new CameraFormat { Width = 1280, Height = 720, FrameRate = 30.05 };

        // 30.0 and 30.05 fall within the tolerance, and the set keeps one entry, so Equals and
        // GetHashCode agree on such pairs.
        Assert.Equal(a, b);
        Assert.Single(new HashSet<CameraFormat> { a, b });
    }

    [Fact]
    public void The_background_store_keeps_the_last_snapshot_until_disposed()
    {
        using var store = new CameraBackgroundSnapshotStore();
        // An empty store reports no background.
        Assert.False(store.TryGetCameraBackground(out _));

        store.Publish(CameraBackgroundSnapshot.Blur(1, 0.4f));
        var pixels = new byte[] { 1, 2, 3, 4 };
        // The second publish replaces the blur, so the kept snapshot is version 2 in Image mode.
        store.Publish(CameraBackgroundSnapshot.Image(2, "img", 1, 1, pixels));
        // Changing the caller's array after publishing leaves the kept pixels at 1, so the store
        // does not share the array.
        pixels[0] = 99;

        Assert.True(store.TryGetCameraBackground(out var kept));
        Assert.Equal((2L, CameraBackgroundMode.Image), (kept.Version, kept.Mode));
        Assert.Equal(1, kept.RgbaPixels.Span[0]);
        // A 2×2 RGBA image needs 16 bytes, and only 4 are given, so construction throws; the 1×1
        // image with 4 bytes passed.
        Assert.Throws<ArgumentException>(() => CameraBackgroundSnapshot.Image(3, "img", 2, 2, pixels));
        // Disposing empties the store, and the using declaration disposes it a second time at the
        // end of the test.
        store.Dispose();
        Assert.False(store.TryGetCameraBackground(out _));
    }
}
