/*
 * Converts a point given as fractions of a captured frame's size, with the frame's screen position
 * supplied, into pixel coordinates inside the target window's client area. It returns false when
 * the point falls outside that area.
 */
namespace CallaVia.Studio.ScreenCapture;

public static class CapturedWindowFrameInputMapping
{
    public static bool TryMapToWindowClient(
        CapturedWindowInputTargetSnapshot target,
        int frameScreenX,
        int frameScreenY,
        int frameWidth,
        int frameHeight,
        int clientScreenX,
        int clientScreenY,
        double normalizedX,
        double normalizedY,
        out int clientX,
        out int clientY)
    {
        clientX = 0;
        clientY = 0;
        if (!target.IsInputEligible || frameWidth <= 0 || frameHeight <= 0 ||
            !double.IsFinite(normalizedX) || !double.IsFinite(normalizedY) ||
            normalizedX is < 0d or > 1d || normalizedY is < 0d or > 1d)
        {
            return false;
        }

        var localX = frameScreenX + normalizedX * frameWidth - clientScreenX;
        var localY = frameScreenY + normalizedY * frameHeight - clientScreenY;
        if (localX < 0d || localY < 0d ||
            localX >= target.ClientWidth || localY >= target.ClientHeight)
        {
            return false;
        }

        // A local value such as 799.7 in an 800-wide client rounds to 800, so the clamp keeps it
        // on the last pixel, 799.
        clientX = Math.Min((int)Math.Round(localX), target.ClientWidth - 1);
        clientY = Math.Min((int)Math.Round(localY), target.ClientHeight - 1);
        return true;
    }
}
