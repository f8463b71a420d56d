/*
 * Transition directions, and transitions that expose a native descriptor.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.SceneGraph;

public enum TransitionDirection
{
    Left,
    Right,
    Up,
    Down
}

public interface INativeSceneTransition
{
    NativeTransitionDescriptor NativeDescriptor { get; }
}
