using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Platform abstraction factory for screen capture.
/// Each platform (Windows, macOS) implements this interface to provide
/// platform-specific IScreenEnumerator and IScreenCaptureEngine instances.
/// </summary>
public interface IScreenCapturePlatform
{
    /// <summary>
    /// True when this platform delegates source selection to an OS picker (e.g. macOS SCContentSharingPicker).
    /// When true, the caller skips monitor/window enumeration and relies on CreateForPicker.
    /// </summary>
    bool UsesSystemPicker { get; }

    /// <summary>Create a device enumerator for this platform.</summary>
    IScreenEnumerator CreateEnumerator();

    /// <summary>Create a capture engine for the specified monitor.</summary>
    IScreenCaptureEngine CreateForMonitor(ScreenCaptureDevice monitor);

    /// <summary>
    /// Create a capture engine for the supplied window resolution.
    /// </summary>
    IScreenCaptureEngine CreateForWindow(CaptureWindowResolution resolution);

    /// <summary>
    /// Create a capture engine using the OS picker for source selection (mode = Monitor or Window).
    /// Valid only when UsesSystemPicker == true.
    /// </summary>
    IScreenCaptureEngine CreateForPicker(CaptureMode mode);
}
