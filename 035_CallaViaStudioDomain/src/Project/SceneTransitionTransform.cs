/*
 * Holds the scale, offset and normalized clip edges for a scene transition.
 */
namespace CallaVia.Studio.Domain.Project;

public readonly record struct SceneTransitionTransform(
    float Scale,
    float OffsetX,
    float OffsetY,
    float ClipLeft = 0f,
    float ClipTop = 0f,
    float ClipRight = 1f,
    float ClipBottom = 1f);
