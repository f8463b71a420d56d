/*
 * Immutable record shapes for playback exchanges: requests name a document token, an expected
 * revision and a slide, and a result pairs an applied flag with the resulting state and motion
 * findings.
 */
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp;

public sealed record McpPlaybackState(
    string DocumentToken,
    long Revision,
    Guid? SlideId,
    int SlideIndex,
    string Phase,
    double TimeMs,
    double DurationMs,
    double? LimitMs,
    bool IsPlaying,
    bool CanPause,
    bool HasPendingClickSteps,
    int ReleasedClickOrdinal,
    long PlaybackGeneration,
    bool AnimationsEnabled);

/// <summary>
/// Action and Phase are free strings; when ExpectedPlaybackGeneration is omitted it stays null.
/// </summary>
public sealed record McpPlaybackRequest(
    string DocumentToken,
    long ExpectedRevision,
    Guid SlideId,
    string Action,
    double TimeMs = 0d,
    string Phase = "entry",
    int ReleasedClickOrdinal = 0,
    long? ExpectedPlaybackGeneration = null);

public sealed record McpPlaybackNavigationRequest(
    string DocumentToken,
    long ExpectedRevision,
    Guid SlideId,
    string Mode = "transition",
    Guid? ExpectedActiveSlideId = null,
    long? ExpectedPlaybackGeneration = null);

/// <summary>
/// Applied is reported separately from State, so the state is returned even when Applied is false.
/// </summary>
public sealed record McpPlaybackResult(bool Applied, McpPlaybackState State, IReadOnlyList<MotionFinding> Findings);
