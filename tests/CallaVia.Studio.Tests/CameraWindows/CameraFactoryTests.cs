/*
 * Pins down how the Windows capture backends behave. Off Windows, the DeckLink, DirectShow and
 * Media Foundation factories create no sources and list no devices, Media Foundation startup
 * reports a failure code that a later Start passes on through DeviceLost, and the property-page
 * service does nothing. On every platform, DeckLink device paths are parsed, formatted and claimed
 * only by the DeckLink factory.
 */
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Camera.Windows.DeckLink;
using CallaVia.Studio.Camera.Windows.MediaFoundation;
using Xunit;

namespace CallaVia.Studio.Tests.CameraWindows;

public class CameraFactoryTests
{
    /// <summary>
    /// A USB-style device interface path that the DeckLink path parser must not claim.
    /// </summary>
    private static readonly Device Webcam = new() { Name = "USB Camera", Path = @"\\?\usb#vid_046d&pid_0825#5&1a#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global" };
    /// <summary>
    /// A board path built by the same formatter the DeckLink factory recognises.
    /// </summary>
    private static readonly Device Board = new() { Name = "DeckLink Mini Recorder", Path = DeckLinkPath.Format("1A2B3C4D") };

    [Fact]
    public void Off_Windows_the_Windows_factories_create_no_source_and_list_no_device()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The Windows backends are live on Windows.");
        ICameraSourceFactory[] factories =
            [new DeckLinkCameraFactory(), new DirectShowCameraFactory(), new MediaFoundationCameraFactory()];

        // Under the Auto backend, no factory produces a source for either device.
        foreach (var device in new[] { Webcam, Board })
            Assert.Empty(CameraSourceRegistry.CreateSources(factories, device, new Format(), CameraCaptureBackend.Auto));
        // Index 0 is the DeckLink factory and index 2 is the Media Foundation factory. Both
        // advertise no settings here.
        Assert.Equal(CameraCaptureSettings.None, factories[0].SupportedSettings);
        Assert.Equal(CameraCaptureSettings.None, factories[2].SupportedSettings);

        Assert.Empty(DeckLinkDeviceCatalog.Enumerate());
        Assert.Empty(MfInterop.EnumerateVideoCaptureDevices());
        // The Media Foundation catalog leaves the DirectShow formats as they are.
        var listed = new Device { Name = Webcam.Name, Path = Webcam.Path, AvailableFormats = [new Format { Width = 640, Height = 480 }] };
        MfFormatCatalog.AddMediaFoundationFormats([listed]);
        Assert.Single(listed.AvailableFormats);
    }

    [Fact]
    public void Media_Foundation_startup_reports_its_absence_and_a_reader_open_fails_with_that_code()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Media Foundation is present on Windows.");
        // A negative return value is a failed HRESULT.
        Assert.True(MfInterop.EnsureStarted() < 0);

        using var source = new MediaFoundationVideoSource(Webcam, new Format { Width = 640, Height = 480 }, "link");
        string? lost = null;
        source.DeviceLost += message => lost = message;
        source.Start();
        // The DeviceLost message carries the same startup code as 8 uppercase hex digits.
        Assert.Contains($"0x{MfInterop.EnsureStarted():X8}", lost);
    }

    [Fact]
    public async Task The_property_page_service_shows_nothing_off_Windows()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Property pages exist on Windows.");
        var service = new WindowsCameraPropertyPageService();
        Assert.False(service.IsSupported);
        // Showing a property page reports false rather than throwing.
        Assert.False(await service.TryShowAsync(Webcam.Name, 0));
        Assert.Null(FFmpegMonitorManager.GetMonitorDevices());
    }

    [Fact]
    public void DeckLink_paths_belong_to_the_DeckLink_factory_alone()
    {
        var deckLink = new DeckLinkCameraFactory();
        Assert.True(deckLink.OwnsDevice(Board));
        Assert.False(deckLink.OwnsDevice(Webcam));
        Assert.True(DeckLinkPath.IsDeckLink("DECKLINK://x"));
        Assert.True(DeckLinkPath.TryParse("DeckLink://Key-1", out var key));
        Assert.Equal("Key-1", key);
        // A path with the scheme and no key does not parse.
        Assert.False(DeckLinkPath.TryParse("decklink://", out _));
        Assert.False(DeckLinkPath.TryParse(Webcam.Path, out _));
        // A key of only whitespace is refused by the formatter.
        Assert.Throws<ArgumentException>(() => DeckLinkPath.Format(" "));
        // The key prefers the persistent id, then the topology id, then the position.
        Assert.Equal("0000ABCD", DeckLinkPath.KeyOf(0xABCD, 7, 2));
        Assert.Equal("topo-1F", DeckLinkPath.KeyOf(null, 0x1F, 2));
        Assert.Equal("index-2", DeckLinkPath.KeyOf(null, null, 2));
    }
}
