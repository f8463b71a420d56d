using CameraMonitor = CallaVia.Studio.Camera.Monitor;

namespace CallaVia.Studio.Services;

/// <summary>A resolved display: <see cref="Monitor"/> is set only when the status is Available.</summary>
internal sealed record StudioDisplayResolution(StudioDisplayResolutionStatus Status, CameraMonitor? Monitor)
{
    internal bool IsAvailable => Status == StudioDisplayResolutionStatus.Available && Monitor is not null;
}

/// <summary>Stable identity and display name of a monitor, independent of enumeration order.</summary>
internal static class MonitorIdentity
{
    /// <summary>The device path when the system reports one, otherwise the monitor's name.</summary>
    internal static string GetStableId(CameraMonitor monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        return !string.IsNullOrWhiteSpace(monitor.Path) ? monitor.Path : monitor.Name;
    }

    internal static string GetDisplayName(CameraMonitor monitor, int index)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        var name = !string.IsNullOrWhiteSpace(monitor.FriendlyName) ? monitor.FriendlyName : monitor.Name;
        return string.IsNullOrWhiteSpace(name) ? $"Дисплей {index + 1}" : $"{index + 1}. {name}";
    }
}

/// <summary>
/// Finds the saved Studio display (or calibration display) among the monitors present now. A
/// saved id must match exactly one monitor with usable bounds.
/// </summary>
internal static class StudioDisplayResolver
{
    internal static StudioDisplayResolution Resolve(string? displayId, IReadOnlyList<CameraMonitor>? monitors)
    {
        if (string.IsNullOrWhiteSpace(displayId))
            return new(StudioDisplayResolutionStatus.Unassigned, null);
        CameraMonitor? match = null;
        var count = 0;
        foreach (var monitor in monitors ?? [])
        {
            if (!string.Equals(MonitorIdentity.GetStableId(monitor), displayId, StringComparison.OrdinalIgnoreCase))
                continue;
            match = monitor;
            count++;
        }
        return count switch
        {
            0 => new(StudioDisplayResolutionStatus.Missing, null),
            > 1 => new(StudioDisplayResolutionStatus.Ambiguous, null),
            _ when match!.Rect.Width <= 0 || match.Rect.Height <= 0 => new(StudioDisplayResolutionStatus.InvalidBounds, null),
            _ => new(StudioDisplayResolutionStatus.Available, match),
        };
    }

    /// <summary>
    /// Like <see cref="Resolve"/>, but with no saved calibration display the primary monitor (or
    /// the only one) is taken, so a first calibration has a target.
    /// </summary>
    internal static StudioDisplayResolution ResolveCalibration(string? calibrationDisplayId, IReadOnlyList<CameraMonitor>? monitors)
    {
        if (!string.IsNullOrWhiteSpace(calibrationDisplayId) || monitors is null || monitors.Count == 0)
            return Resolve(calibrationDisplayId, monitors);
        var primaries = monitors.Where(static monitor => monitor.Primary).ToArray();
        var fallback = primaries.Length == 1 ? primaries[0] : monitors.Count == 1 ? monitors[0] : null;
        return fallback is null
            ? new(StudioDisplayResolutionStatus.Unassigned, null)
            : Resolve(MonitorIdentity.GetStableId(fallback), monitors);
    }
}
