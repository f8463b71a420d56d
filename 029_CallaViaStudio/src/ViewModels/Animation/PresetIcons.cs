/*
 * Picks a Material icon for an animation preset id by exact, case-sensitive string match.
 */
using Material.Icons;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>Maps a small set of built-in preset ids to representative Material icons.</summary>
public static class PresetIcons
{
    /// <summary>
    /// Several ids share an icon. MagnifyPlus serves both "zoom.in" and "grow-shrink.emphasis", and
    /// "slide.in.bottom" gets ArrowUp while "slide.out.bottom" gets ArrowDown. Any id not listed,
    /// including a null reference, falls through to the generic Animation icon.
    /// </summary>
    public static MaterialIconKind ForPreset(string presetId) => presetId switch
    {
        "fade.in" => MaterialIconKind.AnimationPlay,
        "fade.out" => MaterialIconKind.RewindOutline,
        "slide.in.bottom" => MaterialIconKind.ArrowUp,
        "slide.in.top" => MaterialIconKind.ArrowDown,
        "slide.in.left" => MaterialIconKind.ArrowRight,
        "slide.in.right" => MaterialIconKind.ArrowLeft,
        "slide.out.bottom" => MaterialIconKind.ArrowDown,
        "slide.out.top" => MaterialIconKind.ArrowUp,
        "slide.out.left" => MaterialIconKind.ArrowLeft,
        "slide.out.right" => MaterialIconKind.ArrowRight,
        "zoom.in" => MaterialIconKind.MagnifyPlus,
        "zoom.out" => MaterialIconKind.MagnifyMinus,
        "pulse.emphasis" => MaterialIconKind.HeartPulse,
        "grow-shrink.emphasis" => MaterialIconKind.MagnifyPlus,
        "transparency.emphasis" => MaterialIconKind.RewindOutline,
        "flash.emphasis" => MaterialIconKind.Flash,
        "spin.emphasis" => MaterialIconKind.RotateRight,
        "none.in" or "none.out" or "none.emphasis" => MaterialIconKind.Restart,
        _ => MaterialIconKind.Animation,
    };
}
