using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.Localization;

/// <summary>Resolves catalog preset identifiers to localized UI presentation names.</summary>
internal static class AnimationPresetLabels
{
    /// <summary>Returns the stable <c>AnimationPreset*</c> resource key for a preset id.</summary>
    /// <param name="id">The catalog preset identifier.</param>
    /// <returns>The corresponding localization key, or null if the preset id is unknown.</returns>
    public static string? ResourceKey(string id) => id switch
    {
        "fade.in" => "AnimationPresetFadeIn",
        "fade.out" => "AnimationPresetFadeOut",
        "slide.in.top" => "AnimationPresetFromTop",
        "slide.in.bottom" => "AnimationPresetFromBottom",
        "slide.in.left" => "AnimationPresetFromLeft",
        "slide.in.right" => "AnimationPresetFromRight",
        "slide.out.top" => "AnimationPresetToTop",
        "slide.out.bottom" => "AnimationPresetToBottom",
        "slide.out.left" => "AnimationPresetToLeft",
        "slide.out.right" => "AnimationPresetToRight",
        "zoom.in" => "AnimationPresetZoomIn",
        "zoom.out" => "AnimationPresetZoomOut",
        "zoom.emphasis" => "AnimationPresetZoomHighlight",
        "reveal.in" => "AnimationPresetRevealIn",
        "reveal.out" => "AnimationPresetRevealOut",
        "reveal.emphasis" => "AnimationPresetRevealHighlight",
        "fade-move.in" => "AnimationPresetFadeMoveIn",
        "fade-move.out" => "AnimationPresetFadeMoveOut",
        "fade-move.emphasis" => "AnimationPresetFadeMoveHighlight",
        "media.play" => "MediaPlayAction",
        "pulse.emphasis" => "AnimationPresetPulse",
        "grow-shrink.emphasis" => "AnimationPresetGrowShrink",
        "transparency.emphasis" => "AnimationPresetTransparency",
        "flash.emphasis" => "AnimationPresetFlash",
        "spin.emphasis" => "AnimationPresetSpin",
        "fill-color.emphasis" => "GeometricFillColor",
        "line-color.emphasis" => "DrawingLineColor",
        "font-color.emphasis" => "Color",
        "font-size.emphasis" => "FontSize",
        "none.in" or "none.out" or "none.emphasis" => "AnimationPresetNone",
        _ => null
    };

    /// <summary>Returns the current localized preset name.</summary>
    /// <param name="id">The catalog preset identifier.</param>
    /// <returns>The localized presentation name, the catalog display name, or the id itself.</returns>
    public static string Name(string id)
    {
        // Known ids resolve through localization resources; unknown ids fall back to the catalog
        // name, then to the raw id, so the result is never null.
        var key = ResourceKey(id);
        if (key == null)
            return AnimationPresetCatalog.FindById(id)?.DisplayName ?? id;
        // Lookup happens on each call, so the name follows the current UI language.
        return LocalizationManager.Instance.Get(key);
    }
}
