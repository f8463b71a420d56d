/*
 * Immutable value snapshots of output-pipeline diagnostics: long event counters, current queue
 * depths paired with their high watermarks, frame counts split by program path, and stream-delay
 * buffer sizes. Further details are attached as init-only properties beside the positional ones.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Runtime-only output diagnostics. This does not include transport URLs,
/// credentials, file paths, or platform exception bodies.
/// </summary>
internal readonly record struct OutputRuntimeMetricsSnapshot(
    OutputRuntimeMetricsLifecycle Lifecycle,
    long RenderAttempted,
    long RenderLagged,
    long DownloadFailed,
    long SinkQueueDropped,
    long EncodeSkipped,
    long Encoded,
    long MuxDropped,
    long NetworkDropped,
    long ConsumeFailed,
    int SinkQueueDepth,
    int SinkQueueHighWatermark,
    int EncodeQueueDepth,
    int EncodeQueueHighWatermark,
    int NetworkQueueDepth,
    int NetworkQueueHighWatermark)
{
    /// <summary>
    /// The optional details are nullable and set through object initializers; any not supplied stay
    /// null.
    /// </summary>
    internal OutputVideoFormatSnapshot? VideoFormat { get; init; }
    internal string? OpenedEncoder { get; init; }
    internal RecordingStartupSnapshot? RecordingStartup { get; init; }
    internal OutputStreamDelayMetrics? StreamDelay { get; init; }
    /// <summary>
    /// Unlike the others this is a non-nullable struct, so an unset value reads as all-zero counts.
    /// </summary>
    internal OutputProgramPathMetrics ProgramPath { get; init; }
}

internal readonly record struct OutputProgramPathMetrics(
    long GpuFrames,
    long CpuReadbacks,
    long SharedConversions,
    long CpuFrameCopies,
    long LegacyCpuFallbackFrames,
    long RawObserverReadbacks);

/// <summary>
/// Pending and peak figures are reported both in packets and in bytes, with BudgetBytes given
/// beside them.
/// </summary>
internal readonly record struct OutputStreamDelayMetrics(
    int PendingPackets,
    int PeakPackets,
    long PendingBytes,
    long PeakBytes,
    long BudgetBytes);
