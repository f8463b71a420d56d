/*
 * Exit presets: fade-out runs opacity from the element's current value down to 0, with cubic-in
 * easing unless the context overrides it; the none preset adds no frames.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets;

public sealed class FadeOutPreset : IAnimationPreset
{
    public string Id => "fade.out";
    public string DisplayName => "Затухание";
    public AnimationPresetKind Kind => AnimationPresetKind.Exit;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        // The start value is the element's opacity at build time, e.g. 0.6 falls to 0 over the
        // duration; any element type is accepted.
        var startOpacity = element.Opacity;
        var easing = apply.ResolveEasing(BuiltInEasing.CubicIn);
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.Zero, startOpacity, easing));
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(duration, 0.0f, easing));
    }
}

public sealed class NoExitPreset : IAnimationPreset
{
    public string Id => "none.out";
    public string DisplayName => "Без";
    public AnimationPresetKind Kind => AnimationPresetKind.Exit;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
    }
}
