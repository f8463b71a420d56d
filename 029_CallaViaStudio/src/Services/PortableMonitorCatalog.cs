/*
 * Reads the main window's screens on the UI thread and copies them into plain Display values. It
 * then turns each one into a Camera monitor with a string path used as its identifier. Map picks
 * the path from the platform handle kind, skips zero-sized displays, and drops any display whose
 * path repeats. It also drops macOS displays that lack a persistent ID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using CameraMonitor = CallaVia.Studio.Camera.Monitor;

namespace CallaVia.Studio.Services;

/// <summary>
/// Captures one UI-thread monitor snapshot and converts platform
/// handles into Camera's portable projector identifiers.
/// </summary>
internal static class PortableMonitorCatalog
{
    /// <summary>
    /// Holds a plain copy of one screen, so Map can run on captured data without touching Avalonia
    /// Screen objects. HandleKind is null and Handle is 0 when the screen exposes no platform
    /// handle.
    /// </summary>
    internal readonly record struct Display(
        string Name,
        string HandleKind,
        nint Handle,
        PixelRect Bounds,
        bool Primary,
        string? PersistentId = null);

    /// <summary>
    /// Builds the portable monitor catalog for the screens of the main window.
    /// </summary>
    internal static List<CameraMonitor> GetMonitors()
    {
        // VerifyAccess throws when called off the UI thread, so Screens is only read there.
        Dispatcher.UIThread.VerifyAccess();
        // Returns an empty list when the application lacks a classic desktop lifetime or has no
        // main window yet.
        return ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Screens is Screens screens)
            ? FromScreens(screens)
            : new List<CameraMonitor>();
    }

    internal static List<CameraMonitor> FromScreens(Screens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var snapshot = new Display[screens.All.Count];
        for (var index = 0; index < snapshot.Length; index++)
        {
            Screen screen = screens.All[index];
            // A null handle leaves HandleKind null and Handle 0, which sends the display to the
            // position-based path in Map.
            var platformHandle = screen.TryGetPlatformHandle();
            // PersistentId is not passed here and stays null. Displays reported as
            // CGDirectDisplayID are therefore dropped by Map when they come through this method.
            snapshot[index] = new Display(
                screen.DisplayName,
                platformHandle?.HandleDescriptor,
                platformHandle?.Handle ?? 0,
                screen.Bounds,
                screen.IsPrimary);
        }

        return Map(snapshot);
    }

    internal static List<CameraMonitor> Map(IReadOnlyList<Display> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        var result = new List<CameraMonitor>(displays.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var display in displays)
        {
            // Skips displays with a zero or negative width or height before a path is built, so
            // they never reach the result.
            if (display.Bounds.Width <= 0 || display.Bounds.Height <= 0)
            {
                continue;
            }

            string path;
            // Paths are chosen in a fixed order: XRandR monitor name first, then macOS UUID, then
            // raw handle, then screen position.
            if (display.HandleKind == "XRandRMonitorName" && !string.IsNullOrWhiteSpace(display.Name))
            {
                path = "avalonia:xrandr:" + display.Name;
            }
            else if (display.HandleKind == "CGDirectDisplayID")
            {
                if (string.IsNullOrWhiteSpace(display.PersistentId))
                {
                    // Logs the dropped macOS display, since it produces no monitor entry.
                    Engine.Diagnostics.DiagnosticsLogger.Log(
                        "PortableProjection",
                        "Display UUID unavailable; refusing a reboot-unstable macOS projector target.");
                    continue;
                }
                path = "avalonia:mac:" + display.PersistentId;
            }
            else if (display.Handle != 0)
            {
                // Writes the handle in uppercase hex, so handle 65537 of kind K gives
                // "avalonia:handle:K:10001".
                path = "avalonia:handle:" + display.HandleKind + ":"
                    + display.Handle.ToString("X", CultureInfo.InvariantCulture);
            }
            else
            {
                // Uses invariant formatting so the comma stays a separator, for example
                // "avalonia:position:1920,0". Two displays at the same origin collide here.
                path = FormattableString.Invariant($"avalonia:position:{display.Bounds.X},{display.Bounds.Y}");
            }

            // On a repeated path the first display is kept and later ones are skipped, so each
            // path in the result is unique.
            if (!seen.Add(path))
            {
                continue;
            }

            // A null Name becomes an empty string in both name fields. Bounds carry over unchanged
            // as a pixel rectangle.
            result.Add(new CameraMonitor
            {
                Name = display.Name ?? string.Empty,
                FriendlyName = display.Name ?? string.Empty,
                Path = path,
                Rect = new Rectangle(display.Bounds.X, display.Bounds.Y,
                    display.Bounds.Width, display.Bounds.Height),
                Primary = display.Primary
            });
        }
        return result;
    }
}
