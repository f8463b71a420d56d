/*
 * Declares camera capture preferences stored with project data: backend, decode mode and input
 * connection. Each alias parses to its target's value.
 */
namespace CallaVia.Studio.Domain.Serialization;

public enum CameraBackendPreference
{
    Auto,
    MediaFoundation,
    DirectShow,
    AutoSafest = Auto,
}

public enum CameraDecodeMode
{
    Auto,
    Software,
    Hardware,
    ForceHardwareDecode = Hardware,
    ForceSoftwareDecode = Software,
}

public enum CameraInputConnection
{
    Device,
    Sdi,
    Hdmi,
    OpticalSdi,
    Component,
    Composite,
    SVideo,
    Auto = Device,
    Default = Device,
}
