/*
 * Kinds of scene transition; an unset value reads as Scene, the zero member.
 */
namespace CallaVia.Studio.Animations.SceneTransitions;

public enum SceneTransitionType
{
    Scene,
    Fade,
    Zoom,
    Flip,
    ZoomAndSlide,
    Scale
}
