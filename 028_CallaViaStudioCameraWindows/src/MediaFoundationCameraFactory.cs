/*
 * Creates Media Foundation capture sources on Windows for non-DeckLink devices. The constructor
 * stores the low-latency and Direct3D-manager flags and registers Media Foundation's reservation
 * check with CameraSourceRegistry. TryCreate looks up the device's symbolic link among the
 * currently enumerated video capture devices and returns null when it finds none. Otherwise it
 * builds a MediaFoundationVideoSource whose reader tuning comes from those two flags and wraps it
 * in an adapter.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Camera.Windows.DeckLink;
using CallaVia.Studio.Camera.Windows.MediaFoundation;

namespace CallaVia.Studio.Camera;

// FFmpeg's dshow producer has no MF source, so this factory resolves a symbolic link at
// Create.
public sealed class MediaFoundationCameraFactory : ICameraSourceFactory
{
    private readonly bool _lowLatency;
    private readonly bool _hardwareTransforms;

    public MediaFoundationCameraFactory(bool enableLowLatency = false, bool enableDirect3DManager = false)
    {
        _lowLatency = enableLowLatency;
        _hardwareTransforms = enableDirect3DManager;
        // The registry checks Media Foundation's device claims before any factory opens a device.
        CameraSourceRegistry.RegisterDeviceAvailabilityCheck(MfSessionDeviceReservation.ThrowIfUnavailable);
    }

    /// <summary>
    /// 90 is the lowest priority of the DeckLink (110), DirectShow (100) and Media Foundation
    /// factories.
    /// </summary>
    public int Priority => 90;

    public CameraCaptureBackend Backend => CameraCaptureBackend.MediaFoundation;

    public CameraCaptureSettings SupportedSettings => System.OperatingSystem.IsWindows()
        ? CameraCaptureSettings.All
        : CameraCaptureSettings.None;

    public INativeCameraSource? TryCreate(Device device, Format? format)
    {
        if (!System.OperatingSystem.IsWindows() || DeckLinkPath.IsDeckLink(device.Path))
        {
            return null;
        }

        // Enumerates the video capture devices on every call and matches them using both the
        // device path and the device name.
        string? symbolicLink = MfCapturePolicy.ResolveSymbolicLink(device.Path, device.Name, MfInterop.EnumerateVideoCaptureDevices());
        if (symbolicLink is null)
        {
            // No matching Media Foundation device means no source is created.
            return null;
        }

        // A null format becomes a default Format, and the reader tuning is applied through the
        // object initializer, after the source constructor has run.
        return new MediaFoundationCameraAdapter(new MediaFoundationVideoSource(device, format ?? new Format(), symbolicLink)
        {
            ReaderTuning = new MfReaderTuning(_lowLatency, _hardwareTransforms),
        });
    }
}
