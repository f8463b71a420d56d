using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Result of one non-blocking external GPU-frame submission. The owner, not the
/// submitter, materialises and disposes every accepted descriptor.
/// </summary>
public enum GpuFrameSubmissionStatus
{
    DeviceUnavailable,
    Accepted,
    NotReady,
    Backpressure,
    SurfaceUnavailable,
    Failed,
    Busy = Backpressure,
    BackpressuredLatencyBudget = Backpressure,
    Rejected = Failed
}
