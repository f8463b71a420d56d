/*
 * Converts a point given as fractions of a monitor's width and height into pixel coordinates
 * inside a target window's client area. It returns false when the inputs are invalid or the point
 * falls outside that area.
 */
using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

public static class CapturedMonitorInputMapping
{
    public static bool TryMapToWindowClient(
        ScreenCaptureDevice monitor,
        CapturedWindowInputTargetSnapshot target,
        int clientScreenX,
        int clientScreenY,
        double normalizedX,
        double normalizedY,
        out int clientX,
        out int clientY)
    {
        clientX = 0;
        clientY = 0;
        if (monitor.Width <= 0 || monitor.Height <= 0 || !target.IsInputEligible ||
            !double.IsFinite(normalizedX) || !double.IsFinite(normalizedY) ||
            normalizedX is < 0d or > 1d || normalizedY is < 0d or > 1d)
        {
            return false;
        }

        var desktopX = monitor.DesktopX + normalizedX * monitor.Width;
        var desktopY = monitor.DesktopY + normalizedY * monitor.Height;
        // Subtracting the client origin's screen position makes the point client-relative:
        // DesktopX 1920, Width 1920 and normalizedX 0.5 give 2880, and clientScreenX 2800 then
        // gives 80.
        var localX = desktopX - clientScreenX;
        var localY = desktopY - clientScreenY;
        if (localX < 0d || localY < 0d ||
            localX >= target.ClientWidth || localY >= target.ClientHeight)
        {
            return false;
        }

        clientX = (int)Math.Round(localX);
        clientY = (int)Math.Round(localY);
        // A local value of 1919.6 passes the bounds check for a 1920-wide client but rounds to
        // 1920, so the clamp keeps it on the last pixel, 1919.
        clientX = Math.Min(clientX, target.ClientWidth - 1);
        clientY = Math.Min(clientY, target.ClientHeight - 1);
        return true;
    }
}
