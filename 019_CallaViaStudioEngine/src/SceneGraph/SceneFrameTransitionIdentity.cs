/*
 * Value record describing a transition between two slides, with progress and type.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct SceneFrameTransitionIdentity(
    Guid FromSlideId,
    Guid ToSlideId,
    double Progress,
    string Type);
