/*
 * Declares the value types that identify and describe a scene frame. These are a source identity
 * record, an RGBA background colour, per-layer item and opacity pairs, a three-layer presentation
 * snapshot and render retirement counters.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Record equality compares every member. Any change to the token, revision, slide, playback
/// generation, source slide, store, transition or schedule therefore yields a different identity.
/// </summary>
public sealed record SceneFrameSourceIdentity(
    string DocumentToken,
    long Revision,
    Guid SlideId,
    SceneAnimationStore AnimationStore,
    long PlaybackGeneration,
    Guid? TransitionFromSlideId,
    ISceneTransition Transition,
    AnimationSchedule? EvaluationSchedule = null);

public readonly record struct SceneBackgroundColor(byte R, byte G, byte B, byte A)
{
    public byte R { get; init; } = R;
    public byte G { get; init; } = G;
    public byte B { get; init; } = B;
    public byte A { get; init; } = A;
}

/// <summary>
/// Items is an array, so equality between two presentations compares array references, not array
/// contents.
/// </summary>
internal readonly record struct SceneLayerPresentation(
    SceneItem[] Items,
    float Opacity);

internal readonly record struct ScenePresentationSnapshot(
    Size2D? Size,
    Size2D? TransitionFromSize,
    SceneBackgroundColor? BackgroundColor,
    ISceneTransition Transition,
    SceneLayerPresentation Background,
    SceneLayerPresentation Content,
    SceneLayerPresentation Overlay);

internal readonly record struct RenderRetirementDiagnostics(
    int Pending,
    double OldestAgeMilliseconds,
    int ActiveReaders,
    int MaxPending,
    long Reclaimed);
