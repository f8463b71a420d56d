/*
 * Chooses the Windows capture engine for a monitor or a window. It uses Windows Graphics Capture
 * when the system supports it and the engine constructs without throwing. Otherwise it builds a
 * fallback engine and tells it why WGC was not used. WGC support is probed once and cached in a
 * static field shared by all instances.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.ScreenCapture.Windows.Interop;

namespace CallaVia.Studio.ScreenCapture.Windows;

public sealed class ScreenCaptureFactory : IScreenCapturePlatform
{
    /// <summary>
    /// Null until the first IsWgcSupported call; after that it holds the probe result for the rest
    /// of the process.
    /// </summary>
    private static bool? _wgcSupported;

    public bool UsesSystemPicker => false;

    /// <summary>
    /// Always throws, which matches UsesSystemPicker being false. Callers must pick a monitor or
    /// window themselves and use the other Create methods.
    /// </summary>
    public IScreenCaptureEngine CreateForPicker(CaptureMode mode)
    {
        throw new NotSupportedException("Windows capture uses explicit monitor/window selection.");
    }

    public IScreenCaptureEngine CreateForMonitor(ScreenCaptureDevice monitor)
    {
        // These defaults stand when WGC is unsupported. A constructor exception replaces them with
        // WgcCreationFailed plus the exception type and message, for example
        // "InvalidOperationException: message".
        var fallbackReason = CaptureFallbackReason.OsUnsupported;
        var fallbackError = "WGC API is unavailable on this operating system.";
        if (IsWgcSupported())
        {
            try
            {
                return new WindowsGraphicsCaptureEngine(monitor);
            }
            catch (Exception ex)
            {
                fallbackReason = CaptureFallbackReason.WgcCreationFailed;
                fallbackError = $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        // Fallback auf Desktop Duplication API
        return new DxgiDesktopDuplication(monitor, fallbackReason, fallbackError);
    }

    public IScreenCaptureEngine CreateForWindow(CaptureWindow window)
    {
        return CreateForWindow(CaptureWindowResolution.FromUnspecified(window));
    }

    public IScreenCaptureEngine CreateForWindow(CaptureWindowResolution resolution)
    {
        // This check runs before any engine is tried, so a resolution without a window fails even
        // on systems with WGC.
        var window = resolution.Window
            ?? throw new ArgumentException("Window resolution must carry a video target.", nameof(resolution));
        var fallbackReason = CaptureFallbackReason.OsUnsupported;
        var fallbackError = "WGC API is unavailable on this operating system.";
        if (IsWgcSupported())
        {
            try
            {
                return new WindowsGraphicsCaptureEngine(resolution);
            }
            catch (Exception ex)
            {
                fallbackReason = CaptureFallbackReason.WgcCreationFailed;
                fallbackError = $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        // The BitBlt fallback receives only the window, not the rest of the resolution.
        return new BitBltWindowCapture(window, fallbackReason, fallbackError);
    }

    public IScreenEnumerator CreateEnumerator() => new DxgiMonitorEnumerator();

    /// <summary>
    /// Prüft, ob die Windows Graphics Capture API auf dem aktuellen System verfügbar ist.
    /// </summary>
    private static bool IsWgcSupported()
    {
        // Caching des Ergebnisses (ändert sich zur Laufzeit nicht)
        _wgcSupported ??= WgcInterop.IsWgcSupported();

        return _wgcSupported.Value;
    }
}
