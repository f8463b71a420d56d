/*
 * Entry presets: fade-in adds two opacity frames, from 0 up to the element's current opacity, with
 * cubic-out easing unless the context overrides it; the none preset adds no frames, so the element
 * appears unchanged.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets;

public sealed class FadeInPreset : IAnimationPreset
{
    public string Id => "fade.in";
    public string DisplayName => "Появление";
    public AnimationPresetKind Kind => AnimationPresetKind.Entry;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        // The element's own opacity is the end value, so an element at 0.6 fades from 0 to 0.6
        // rather than to full opacity.
        var targetOpacity = element.Opacity;
        var easing = apply.ResolveEasing(BuiltInEasing.CubicOut);
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.Zero, 0.0f, easing));
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(duration, targetOpacity, easing));
    }
}

public sealed class NoEntryPreset : IAnimationPreset
{
    public string Id => "none.in";
    public string DisplayName => "Без";
    public AnimationPresetKind Kind => AnimationPresetKind.Entry;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
    }
}
