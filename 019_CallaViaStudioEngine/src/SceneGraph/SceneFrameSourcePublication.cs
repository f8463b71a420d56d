/*
 * Immutable record pairing an epoch counter with a source identity.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

public sealed record SceneFrameSourcePublication(
    long Epoch,
    SceneFrameSourceIdentity Source);
