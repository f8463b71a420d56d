using System;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Each value is a single bit, so a device's supported connections combine with bitwise OR, and
/// None (zero) means no connection.
/// </summary>
[Flags]
/// <summary>
/// Camera capture connection types. A device can support multiple connections simultaneously.
/// </summary>
public enum CameraVideoConnection
{
    None = 0,
    Sdi = 1 << 0,
    Hdmi = 1 << 1,
    OpticalSdi = 1 << 2,
    Component = 1 << 3,
    Composite = 1 << 4,
    SVideo = 1 << 5,
    HdmiConsumer = Hdmi,
    Auto = None,
    DeviceDefault = None,
    Unspecified = None
}
