/*
 * Immutable snapshot types that group program-output, monitor, loudness, per-source and bus
 * diagnostics into one frame, stamped with a capture time and loop generation.
 */
using System.Collections.Concurrent;

namespace CallaVia.Studio.Engine.Output;

internal readonly record struct AudioProgramDiagnostics(
    bool HasOutput,
    long ProgramWindowStartNs,
    long ProgramWindowEndNs,
    AudioTimelinePlacementMetrics Placement,
    long ClippedSamples,
    long NonFiniteSamples,
    long SourceReadDiscontinuities,
    long SourceTimingRestarts,
    long LimiterOverloadFrames,
    double LimiterGain)
{
    /// <summary>
    /// Nullable and set only through an initializer, so it stays null when just the positional
    /// constructor is used.
    /// </summary>
    public float? PreClampPeak { get; init; }
}

internal readonly record struct AudioMonitorDiagnostics(
    bool IsRegistered,
    MonitoringPlaybackStats? Statistics,
    long WriteFailures,
    long SlowWrites,
    bool ProgramMonitoringBlocked);

internal sealed record AudioDiagnosticsFrame(
    long CapturedAtNs,
    long LoopGeneration,
    AudioProgramDiagnostics Program,
    AudioMonitorDiagnostics Monitor,
    LoudnessReading Loudness,
    IReadOnlyList<AudioSourceDiagnostics> Sources)
{
    /// <summary>
    /// Starts as an empty array, not null, when no initializer assigns it.
    /// </summary>
    public IReadOnlyList<AudioBusMetrics> Buses { get; init; } = Array.Empty<AudioBusMetrics>();
    public long UnresolvedSendCount { get; init; }
}
