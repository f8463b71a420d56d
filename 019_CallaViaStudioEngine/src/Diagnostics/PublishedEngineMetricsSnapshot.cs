/*
 * An immutable record holding one capture of engine metrics: process, capture time and stopwatch
 * ticks, nullable counters and timings, histograms, lists of invalid and unavailable field names,
 * and GPU adapter identity. Fixed computed properties describe how the values were sampled.
 */
using System;
using System.Collections.Immutable;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Capture duration in seconds is (CaptureCompletedQpc − CaptureStartedQpc) / QpcFrequency, e.g.
/// (1,020,000 − 1,000,000) / 10,000,000 = 2 ms.
/// </summary>
internal sealed record PublishedEngineMetricsSnapshot(
    int ProcessId,
    DateTimeOffset CapturedAtUtc,
    long CaptureStartedQpc,
    long CaptureCompletedQpc,
    long QpcFrequency,
    int? CanvasWidth,
    int? CanvasHeight,
    int? CanvasFramesPerSecond,
    int? ActiveRecordingOutputs,
    int? ActiveStreamingOutputs,
    int? SharedSurfaceRecordingOutputs,
    int? SharedSurfaceStreamingOutputs,
    long? TotalVideoFrames,
    long? TotalAudioFrames,
    long? DroppedFrames,
    long? LaggedFrames,
    double? LastCompositeMs,
    double? LastDrawMs,
    double? LastReadbackMs,
    double? LastEncodeMs,
    int? EncoderQueueDepth,
    long? Nv12CpuReadbackMapCount,
    long? Nv12CpuReadbackBytes,
    PublishedEngineHistograms Histograms,
    ImmutableArray<string> InvalidFields,
    ImmutableArray<string> UnavailableFields,
    PublishedGpuAdapterIdentity GpuAdapter)
{
    /// <summary>
    /// These values are constants, identical for every snapshot.
    /// </summary>
    public string Clock => "dotnet_stopwatch";
    /// <summary>
    /// False and independent sampling mean fields may come from different moments within the
    /// capture window.
    /// </summary>
    public bool SnapshotAtomic => false;
    public bool IndependentSampling => true;
    public string ProducerFreshness => "unknown";
    public string Producing => "unknown";
    public bool LegacyCountersMayReset => true;
    public bool LegacyCountersMultipleProducers => true;
}
