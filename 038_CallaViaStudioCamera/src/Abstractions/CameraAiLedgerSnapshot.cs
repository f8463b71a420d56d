using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// AI 推理账快照。
/// </summary>
public readonly record struct CameraAiLedgerSnapshot(
    long Inputs,
    long InputDrops,
    long Processed,
    long Skipped,
    long Failures,
    string? LastFailure,
    DurationSummary Inference,
    DurationSummary MaskLatency,
    long MaskAgeFramesMax,
    double MaskAgeFramesMean,
    long GpuReads,
    long GpuReadFailures,
    string? LastGpuReadFailure,
    DurationSummary GpuRead);
