/*
 * Names GPU features an output path may require or report.
 */
namespace CallaVia.Studio.Engine.Output;

public enum GpuOutputCapability
{
    Renderer,
    HardwareEncoder,
    SharedNv12Surface,
    DeviceInterop,
    RuntimeBitrateReconfiguration
}
