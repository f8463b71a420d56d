/*
 * Enumerates monitors and windows; by default the icon-aware overload ignores its flag and icon
 * lookup returns none.
 */
using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

public partial interface IScreenEnumerator
{
    List<ScreenCaptureDevice> GetMonitors();
    List<CaptureWindow> GetWindows();
    List<CaptureWindow> GetWindows(bool includeIcons) => GetWindows();
    byte[]? GetApplicationIcon(string executablePath) => null;
}
