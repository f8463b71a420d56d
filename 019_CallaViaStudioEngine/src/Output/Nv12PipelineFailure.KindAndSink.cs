/*
 * Classifies NV12 pipeline failures and defines the sink that receives them; Consume and Fatal
 * both alias Exception.
 */
namespace CallaVia.Studio.Engine.Output;

public enum Nv12PipelineFailureKind
{
    DeviceUnavailable,
    Exception,
    SurfaceMissing,
    GpuUnavailable = DeviceUnavailable,
    Consume = Exception,
    Fatal = Exception
}

public interface INv12PipelineFailureSink
{
    void OnNv12PipelineFailure(Nv12PipelineFailure failure);
}
