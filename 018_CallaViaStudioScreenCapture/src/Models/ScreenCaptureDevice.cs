using System;

namespace CallaVia.Studio.ScreenCapture.Models;

/// <summary>
/// Width and Height are the monitor's own size, and DesktopX/DesktopY place it within the virtual
/// desktop, so a point on this monitor maps to a desktop point by adding those offsets.
/// </summary>
public record ScreenCaptureDevice(
    string Id,
    string DisplayName,
    int Width, int Height,
    bool IsPrimary,
    IntPtr NativeHandle)
{
    /// <summary>X coordinate of this monitor's top-left corner within the virtual desktop.</summary>
    public int DesktopX { get; init; }

    /// <summary>Y coordinate of this monitor's top-left corner within the virtual desktop.</summary>
    public int DesktopY { get; init; }

    /// <summary>Non-null when this device describes a physical display reached via a specific remote desktop connection.</summary>
    public string? ConnectionId { get; init; }
}
