using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine;

/// <summary>
/// A GPU pipeline operation prepared under the pipeline lock; a cleanup failure suppressed while
/// it runs is kept here and dispatched once the lock is released.
/// </summary>
internal struct PreparedGpuPipelineOperation
{
    internal ExceptionDispatchInfo? pipelineCleanupFailure;
}
