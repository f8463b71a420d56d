/*
 * Picks a per-OS list of ink tools from the service's runtime identifier prefix and marks each
 * listed tool as supported. Every call here passes true and none passes false. Tools left out of a
 * platform's list keep whatever value the service already holds, which for
 * PlatformCompatibilityService is the all-supported default. Call it after the service is
 * constructed, since the identifier must already be set.
 */
using System;

namespace CallaVia.Studio.Services;

/// <summary>
/// Static helper class to initialize platform compatibility for all platforms.
/// </summary>
public static class PlatformCompatibilitySetup
{
    /// <summary>
    /// Sets up platform-specific tool support based on the detected platform.
    /// </summary>
    /// <param name="compatibilityService">The compatibility service to configure.</param>
    public static void SetupPlatformTools(IPlatformCompatibilityService compatibilityService)
    {
        // Matching uses prefixes because the suffix is the architecture, as in "osx-arm64".
        var rid = compatibilityService.RuntimeIdentifier;

        // An identifier with no known prefix, such as "unknown-x64", matches none of the branches.
        // The service is then left unchanged.
        if (rid.StartsWith("win-"))
        {
            SetupWindowsTools(compatibilityService);
        }
        else if (rid.StartsWith("osx-"))
        {
            SetupMacOSTools(compatibilityService);
        }
        else if (rid.StartsWith("linux-"))
        {
            SetupLinuxTools(compatibilityService);
        }
    }

    private static void SetupWindowsTools(IPlatformCompatibilityService service)
    {
        // The Windows list holds twelve tools. It is the only list that includes Rainbow and
        // Gradient.
        service.SetInkToolSupport(Domain.Draw.InkTool.Pen, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Marker, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Eraser, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Rectangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Ellipse, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Triangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Rainbow, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Gradient, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Star, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Highlighter, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.RoundedRectangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.LaserPointer, true);
    }

    /// <summary>
    /// Holds the same ten tools as the Windows list, without Rainbow and Gradient. On an
    /// already-defaulted service those two still read as supported, because nothing sets them to
    /// false.
    /// </summary>
    private static void SetupMacOSTools(IPlatformCompatibilityService service)
    {
        service.SetInkToolSupport(Domain.Draw.InkTool.Pen, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Marker, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Eraser, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Rectangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Ellipse, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Triangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Star, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Highlighter, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.RoundedRectangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.LaserPointer, true);
    }

    /// <summary>
    /// Lists only Pen, Marker, Rectangle and LaserPointer. Since support is never set to false
    /// here, other tools keep their previous value.
    /// </summary>
    private static void SetupLinuxTools(IPlatformCompatibilityService service)
    {
        // Linux has basic support
        service.SetInkToolSupport(Domain.Draw.InkTool.Pen, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Marker, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.Rectangle, true);
        service.SetInkToolSupport(Domain.Draw.InkTool.LaserPointer, true);
    }
}
