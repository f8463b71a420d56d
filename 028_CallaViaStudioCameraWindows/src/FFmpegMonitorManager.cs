/*
 * Lists display monitors as Monitor objects. On Windows it copies each User32 monitor record field
 * by field, on Linux and macOS it returns null, and on any other platform it throws
 * NotSupportedException.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Windows.Interop;

namespace CallaVia.Studio.Camera;

public class FFmpegMonitorManager
{
    public static List<Monitor>? GetMonitorDevices()
    {
        List<Monitor>? monitorDevices = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var infos = User32.GetMonitors();
            // A null result from User32 leaves the result null rather than an empty list, so
            // callers must handle null on Windows as well.
            if (infos is not null)
            {
                monitorDevices = infos.Select(m => new Monitor
                {
                    Name = m.Name,
                    FriendlyName = m.FriendlyName,
                    Path = m.Path,
                    Rect = m.Rect,
                    Primary = m.Primary
                }).ToList();
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
        }
        else
        {
            throw new NotSupportedException($"Cannot find adequate input format - OSArchitecture:[{RuntimeInformation.OSArchitecture}] - OSDescription:[{RuntimeInformation.OSDescription}]");
        }

        return monitorDevices;
    }
}
