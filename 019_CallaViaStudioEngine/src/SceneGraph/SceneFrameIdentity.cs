/*
 * Immutable identity for one rendered frame, combining document token, revision, slide, source
 * epoch, playback generation, animation phase, time, released click ordinal and optional
 * transition; as a record struct, two identities compare equal only when all components match.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct SceneFrameIdentity(
    string DocumentToken,
    long Revision,
    Guid SlideId,
    long SourceEpoch,
    long PlaybackGeneration,
    AnimationPhase Phase,
    TimeSpan Time,
    int ReleasedClickOrdinal,
    SceneFrameTransitionIdentity? Transition);
