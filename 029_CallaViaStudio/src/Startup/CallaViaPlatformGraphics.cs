using Avalonia;

namespace CallaVia.Studio.Startup;

internal static class CallaViaPlatformGraphics
{
    /// <summary>
    /// GPU composition where the platform offers it, with software rendering as the fallback on
    /// machines without a usable GPU.
    /// </summary>
    internal static AppBuilder UseCallaViaPlatformGraphics(this AppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        if (OperatingSystem.IsWindows())
            return builder.With(new Win32PlatformOptions
            {
                RenderingMode = [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software]
            });
        if (OperatingSystem.IsLinux())
            return builder.With(new X11PlatformOptions
            {
                RenderingMode = [X11RenderingMode.Glx, X11RenderingMode.Software]
            });
        return builder;
    }
}
