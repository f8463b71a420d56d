using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// Default device policy: the first device that offers more than four formats,
/// otherwise the first device.
/// </summary>
public static class CameraDeviceHeuristics
{
    public static Device? PickDefault(IReadOnlyList<Device>? devices)
    {
        if (devices is null || devices.Count == 0) return null;
        // A device with more than four formats is taken as the richer capture device; a null
        // format list counts as zero.
        return devices.FirstOrDefault(device => (device.AvailableFormats?.Count ?? 0) > 4)
            ?? devices[0];
    }
}
