/*
 * Immutable records that hold one point-in-time view of audio playback: timeline position and
 * duration, output format, optional mixer stats and one frame per track. Program-level and
 * per-source diagnostics each carry an AudioTimelinePlacementMetrics, so placement data has the
 * same shape at both levels. Optional details are init-only properties left null unless set, which
 * keeps the positional constructors short.
 */
using System.Text.Json.Serialization;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

public sealed record AudioDiagnosticsSnapshot(
    long TimelinePositionMs,
    long TimelineDurationMs,
    bool IsPlaying,
    int SampleRate,
    int Channels,
    MonitoringPlaybackStats? MixerStats,
    IReadOnlyList<AudioDiagnosticsFrame> Frames)
{
    /// <summary>
    /// Set only through an object initializer and stays null otherwise.
    /// </summary>
    public AudioProgramDiagnostics? ProgramDiagnostics { get; init; }
}

public sealed record AudioDiagnosticsFrame(
    string TrackId,
    long DecodePositionMs,
    long ClipStartMs,
    long ClipDurationMs,
    bool IsActive,
    bool IsDecoded,
    string Reason)
{
    public AudioSourceDiagnostics? SourceDiagnostics { get; init; }
}

/// <summary>
/// Both LUFS values are nullable, so a reading can carry a status and source without numbers.
/// </summary>
public sealed record LoudnessReading(
    double? IntegratedLufs,
    double? ShortTermLufs,
    string Status,
    string Source,
    long? EncodedFramesPresented,
    DateTimeOffset UpdatedAt);

public sealed record AudioProgramDiagnostics(
    long EncodedFramesPresented,
    long ObserverRevision,
    AudioTimelinePlacementMetrics Placement)
{
    public LoudnessReading? Loudness { get; init; }

    public AudioBufferPosition? MonitorBufferPosition { get; init; }

    public AudioBusMetrics? MonitorBus { get; init; }

    public AudioClockTimingObservation? MonitorClockObservation { get; init; }

    public AudioPacketTiming? MonitorPacket { get; init; }

    public IReadOnlyList<AudioBusMetrics>? ProcessingStages { get; init; }
}

/// <summary>
/// Written to JSON by member name, not number, so renaming a member changes the output while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioDiagnosticPlacementMode>))]
public enum AudioDiagnosticPlacementMode
{
    NotRequired,
    Inheriting,
    Verified,
    Requested,
    Redirected,
    Suppressed,
    RequiredButSuppressed,
    InvalidPlan
}

public sealed record AudioSourceDiagnostics(
    long ObserverRevision,
    long DecodePositionMs,
    int ExpectedSampleRate,
    int ExpectedChannels,
    int ExpectedChannelMask,
    AudioTimelinePlacementMetrics Placement)
{
    public AudioBusMetrics? Bus { get; init; }
}

/// <summary>
/// Only the first nine values are required; the rest have defaults, and
/// TimeToFirstAudibleSampleFromRestart starts at -1 rather than 0.
/// </summary>
public sealed record AudioTimelinePlacementMetrics(
    AudioDiagnosticPlacementMode Mode,
    long RequestedSampleOffset,
    long RequestedTimelineTickOffset,
    long ActualSampleOffset,
    long ActualTimelineTickOffset,
    long LeadingSilenceSamples,
    long LeadingClippedSamples,
    long RestartEpoch,
    long AcceptedSampleEnd,
    long TimeToFirstAudibleSampleFromRestart = -1,
    long MaxTimelineTickError = 0,
    double MaxPhaseMilliseconds = 0,
    bool RestartTimingIsPacketAligned = false,
    bool RequestedPlacementReady = false,
    bool ProgramPlacementVerified = false,
    string? Reason = null);
