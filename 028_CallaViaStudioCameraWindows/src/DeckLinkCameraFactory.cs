/*
 * Builds DeckLink capture sources for the camera registry. OwnsDevice accepts only DeckLink device
 * paths, and TryCreate wraps a DeckLinkVideoSource in a DeckLinkCameraAdapter only when the device
 * is owned and the process runs on Windows.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Camera.Windows.DeckLink;

namespace CallaVia.Studio.Camera;

// Only claims devices whose path is a DeckLink path; DirectShowCameraFactory and
// MediaFoundationCameraFactory skip those.
public sealed class DeckLinkCameraFactory : ICameraSourceFactory
{
    /// <summary>
    /// 110 is above the DirectShow (100) and Media Foundation (90) factory priorities.
    /// </summary>
    public int Priority => 110;

    public CameraCaptureBackend Backend => CameraCaptureBackend.DeckLink;

    /// <summary>
    /// Reports FormatFilter only on Windows, matching TryCreate, which returns null elsewhere.
    /// </summary>
    public CameraCaptureSettings SupportedSettings => System.OperatingSystem.IsWindows()
        ? CameraCaptureSettings.FormatFilter
        : CameraCaptureSettings.None;

    public bool OwnsDevice(Device device)
        => DeckLinkPath.IsDeckLink(device.Path);

    public INativeCameraSource? TryCreate(Device device, Format? format)
    {
        if (!OwnsDevice(device) || !System.OperatingSystem.IsWindows())
        {
            return null;
        }

        // A null format becomes a default-constructed Format.
        return new DeckLinkCameraAdapter(new DeckLinkVideoSource(device, format ?? new Format()));
    }
}
