/*
 * Describes a transition by integer type and direction plus an easing.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct NativeTransitionDescriptor(
    int Type,
    int Direction,
    EasingType Easing);
