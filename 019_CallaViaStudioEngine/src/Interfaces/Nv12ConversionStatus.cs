/*
 * Outcome of an NV12 conversion; the last three names alias earlier values.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public enum Nv12ConversionStatus
{
    DeviceUnavailable,
    Ready,
    NotReady,
    Published = Ready,
    SurfaceMissing = DeviceUnavailable,
    TransientUnavailable = NotReady
}
