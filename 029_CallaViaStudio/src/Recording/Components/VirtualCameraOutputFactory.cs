/*
 * Picks a frame output by operating system: a WindowsVirtualCameraOutput on Windows, and null on
 * macOS, Linux and any other platform, so callers must handle a missing output.
 */
using System;
using System.Runtime.InteropServices;
using CallaVia.Studio.Recording.VirtualCamera;

namespace CallaVia.Studio.Recording.Components;

public static class VirtualCameraOutputFactory
{
    public static Interfaces.IFrameOutput? Create(VirtualCameraSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new VirtualCamera.WindowsVirtualCameraOutput(settings);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return null;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return null;
        }

        return null;
    }
}
