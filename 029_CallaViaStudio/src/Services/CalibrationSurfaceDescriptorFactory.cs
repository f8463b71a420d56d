/*
 * Builds a calibration surface descriptor for a monitor by finding it again in a fresh monitor
 * inventory and then in the Avalonia screen list; it returns false instead of guessing. TryCreate
 * resolves the retained monitor by device path, matches its rectangle to exactly one screen, and
 * passes that screen's pixel bounds, scaling and orientation to TryCreateFromValues, which
 * validates them and derives the logical size. MatchesLogicalBounds later compares a measured
 * logical size with the descriptor, allowing a one-unit tolerance.
 */
using CallaVia.Studio.Camera;
using CallaVia.Studio.Domain.Input;
using Avalonia.Controls;
using Avalonia.Platform;

namespace CallaVia.Studio.Services;

internal static class CalibrationSurfaceDescriptorFactory
{
    /// <summary>
    /// Allowed difference per axis in logical units; for example, a descriptor width of 1280
    /// matches 1280.9 but not 1281.5.
    /// </summary>
    private const double LogicalBoundsTolerance = 1.0;

    public static bool TryCreate(CallaVia.Studio.Camera.Monitor monitor, Screens screens,
        out CalibrationSurfaceDescriptor? descriptor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        descriptor = null;
        // A null screen list or a blank path returns false; only a null monitor throws.
        if (screens == null || string.IsNullOrWhiteSpace(monitor.Path)) return false;
        try
        {
            // The monitor inventory is read fresh on every call, and the catch below turns any
            // exception from it or from screens into false.
            if (!TryResolveCurrentMonitor(monitor, FFmpegMonitorManager.GetMonitorDevices(),
                    out CallaVia.Studio.Camera.Monitor? currentMonitor) || currentMonitor == null)
                return false;
            // Requires exact equality of position and size; zero or several matching screens give
            // false rather than a chosen one.
            var matches = screens.All.Where(screen =>
                screen.Bounds.X == currentMonitor.Rect.X && screen.Bounds.Y == currentMonitor.Rect.Y &&
                screen.Bounds.Width == currentMonitor.Rect.Width &&
                screen.Bounds.Height == currentMonitor.Rect.Height).ToArray();
            if (matches.Length != 1) return false;
            Screen screen = matches[0];
            return TryCreateFromValues(currentMonitor.Path, screen.Bounds.Width, screen.Bounds.Height,
                screen.Bounds.X, screen.Bounds.Y, screen.Scaling, screen.CurrentOrientation,
                out descriptor);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a retained stable device path against only a fresh, successful
    /// inventory. A missing/duplicate path or a changed active rectangle remains
    /// unavailable instead of trusting either index position.
    /// </summary>
    internal static bool TryResolveCurrentMonitor(CallaVia.Studio.Camera.Monitor frozenMonitor, IReadOnlyList<CallaVia.Studio.Camera.Monitor>? currentMonitors,
        out CallaVia.Studio.Camera.Monitor? currentMonitor)
    {
        ArgumentNullException.ThrowIfNull(frozenMonitor);
        currentMonitor = null;
        if (string.IsNullOrWhiteSpace(frozenMonitor.Path) || currentMonitors == null) return false;
        CallaVia.Studio.Camera.Monitor? match = null;
        int count = 0;
        for (int i = 0; i < currentMonitors.Count; i++)
        {
            CallaVia.Studio.Camera.Monitor current = currentMonitors[i];
            // A null entry rejects the whole inventory instead of being skipped.
            if (current == null) return false;
            // Paths are compared ignoring case, and the loop keeps counting after a match so
            // duplicate paths are detected.
            if (!string.Equals(current.Path, frozenMonitor.Path, StringComparison.OrdinalIgnoreCase)) continue;
            match = current;
            count++;
        }
        // The rectangle must also be unchanged; a monitor at the same path that moved or was
        // resized is treated as unavailable.
        if (count != 1 || match == null || !match.Rect.Equals(frozenMonitor.Rect)) return false;
        currentMonitor = match;
        return true;
    }

    internal static bool TryCreateFromValues(string monitorPath, int pixelWidth, int pixelHeight,
        int pixelX, int pixelY, double renderScale, ScreenOrientation orientation,
        out CalibrationSurfaceDescriptor? descriptor)
    {
        descriptor = null;
        // Rejects blank paths, non-positive sizes, a NaN, infinite or non-positive scale, and
        // unmapped orientations before building anything.
        if (string.IsNullOrWhiteSpace(monitorPath) || pixelWidth <= 0 || pixelHeight <= 0 ||
            !double.IsFinite(renderScale) || renderScale <= 0 ||
            !TryMapRotation(orientation, out CalibrationSurfaceRotation rotation)) return false;
        // Logical size is pixel size divided by scale; for example, 3840x2160 at 1.5 gives
        // 2560x1440.
        descriptor = new CalibrationSurfaceDescriptor
        {
            MonitorPath = monitorPath,
            PixelExtentAvailability = CalibrationDescriptorAvailability.Known,
            PixelWidth = pixelWidth,
            PixelHeight = pixelHeight,
            PixelX = pixelX,
            PixelY = pixelY,
            LogicalExtentAvailability = CalibrationDescriptorAvailability.Known,
            LogicalWidth = pixelWidth / renderScale,
            LogicalHeight = pixelHeight / renderScale,
            RenderScaleAvailability = CalibrationDescriptorAvailability.Known,
            RenderScale = renderScale,
            Rotation = rotation
        };
        return true;
    }

    /// <summary>
    /// A null descriptor or a non-finite measurement never matches.
    /// </summary>
    internal static bool MatchesLogicalBounds(double logicalWidth, double logicalHeight,
        CalibrationSurfaceDescriptor? descriptor) =>
        descriptor != null && double.IsFinite(logicalWidth) && double.IsFinite(logicalHeight) &&
        Math.Abs(logicalWidth - descriptor.LogicalWidth) <= LogicalBoundsTolerance &&
        Math.Abs(logicalHeight - descriptor.LogicalHeight) <= LogicalBoundsTolerance;

    private static bool TryMapRotation(ScreenOrientation orientation,
        out CalibrationSurfaceRotation rotation)
    {
        // None maps to Unknown and any other unlisted value maps to -1; the check below rejects
        // both, so only the four real orientations succeed.
        rotation = orientation switch
        {
            ScreenOrientation.None => CalibrationSurfaceRotation.Unknown,
            ScreenOrientation.Landscape => CalibrationSurfaceRotation.Landscape,
            ScreenOrientation.Portrait => CalibrationSurfaceRotation.Portrait,
            ScreenOrientation.LandscapeFlipped => CalibrationSurfaceRotation.LandscapeFlipped,
            ScreenOrientation.PortraitFlipped => CalibrationSurfaceRotation.PortraitFlipped,
            _ => (CalibrationSurfaceRotation)(-1)
        };
        return rotation != CalibrationSurfaceRotation.Unknown && rotation >= 0;
    }
}
