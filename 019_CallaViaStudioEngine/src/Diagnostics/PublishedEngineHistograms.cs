/*
 * Groups nine duration summaries for rendering, GPU completion waits and readback stages, with
 * constant labels describing what they mean.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record PublishedEngineHistograms(
    PublishedEngineDurationSummary ProgramRender,
    PublishedEngineDurationSummary ProjectionNativeRender,
    PublishedEngineDurationSummary GpuOutputCompletionWait,
    PublishedEngineDurationSummary GpuInputCompletionWait,
    PublishedEngineDurationSummary GpuDisplayCompletionWait,
    PublishedEngineDurationSummary GpuReadbackCopy,
    PublishedEngineDurationSummary GpuReadbackMap,
    PublishedEngineDurationSummary GpuReadbackCpuCopy,
    PublishedEngineDurationSummary GpuReadbackUnmap)
{
    public string Scope => "process_lifetime";
    /// <summary>
    /// Timings are CPU wall clock, so native waits and OS scheduling count, but GPU execution time
    /// is not measured.
    /// </summary>
    public string Measurement => "cpu_wall_clock_including_native_wait_and_os_scheduling_not_gpu_execution_time";
    /// <summary>
    /// The summaries are not read together atomically, and the percentiles are estimates.
    /// </summary>
    public bool SnapshotAtomic => false;
    public bool PercentilesApproximate => true;
}
