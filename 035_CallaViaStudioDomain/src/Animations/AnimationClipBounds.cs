/*
 * Clip edges plus an active flag. The clip is empty only when active with a non-positive width or
 * height.
 */
namespace CallaVia.Studio.Domain.Animations;

public readonly record struct AnimationClipBounds(
    float Left,
    float Top,
    float Right,
    float Bottom,
    bool IsActive = true)
{
    public bool IsEmpty => IsActive && (Right <= Left || Bottom <= Top);

    public bool IsFinite =>
        float.IsFinite(Left) &&
        float.IsFinite(Top) &&
        float.IsFinite(Right) &&
        float.IsFinite(Bottom);
}
