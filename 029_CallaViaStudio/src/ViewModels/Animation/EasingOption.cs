/*
 * Describes the easing choices shown in editor submenus and turns one fixed list into option rows
 * wired to a setter the caller supplies. Each row's command passes the row's easing type to that
 * setter, or null for the "default" row. The null row previews as EaseInOut through
 * TypeOrFallback. KeyFrameCurves reads the same list but leaves out the null row.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>One row in an easing submenu (real enum value or "default" null).</summary>
public sealed class EasingOption(
    EasingType? type,
    string localizationKey,
    System.Windows.Input.ICommand command)
{
    public EasingType? Type { get; } = type;
    public string LocalizationKey { get; } = localizationKey;
    public System.Windows.Input.ICommand Command { get; } = command;

    public EasingType TypeOrFallback => Type ?? EasingType.EaseInOut;
    public string LocalizedName => LocalizationManager.Instance.Get(LocalizationKey);
    public string DisplayName => LocalizedName;
    /// <summary>The curve the option's preview draws.</summary>
    public EasingType Easing => TypeOrFallback;
}

/// <summary>
/// Master list of the easing choices.
/// </summary>
internal static class EasingOptionsCatalog
{
    /// <summary>
    /// The order here is the menu order. The first entry's null type is the "default" choice, and
    /// it is the only entry KeyFrameCurves skips.
    /// </summary>
    private static readonly (EasingType? Type, string Key)[] _defs =
    [
        (null, "AnimationEasingDefault"),
        (EasingType.Linear, "EasingLinear"),
        (EasingType.EaseInOut, "EasingSmoothStep"),
        (EasingType.EaseOutCubic, "EasingCubicOut"),
        (EasingType.EaseInOutSine, "EasingSineInOut"),
        (EasingType.EaseOutBack, "EasingBackOut"),
        (EasingType.EaseOutBounce, "EasingBounceOut"),
        (EasingType.EaseOutElastic, "EasingElasticOut"),
        (EasingType.Custom, "EasingCssEase"),
    ];

    /// <summary>The real easing types of the list with their keys
    /// (the "default" entry is skipped).</summary>
    public static IEnumerable<(EasingType Type, string Key)> KeyFrameCurves()
    {
        foreach (var (type, key) in _defs)
        {
            if (type is { } real)
            {
                yield return (real, key);
            }
        }
    }

    public static IReadOnlyList<EasingOption> Build(Action<EasingType?> setter)
    {
        var list = new List<EasingOption>(_defs.Length);
        foreach (var (type, key) in _defs)
        {
            // Each command captures its own row's value, so invoking the Linear row's command
            // calls setter(EasingType.Linear) and the default row's command calls setter(null).
            var typeCapture = type;
            var cmd = new Command(_ => setter(typeCapture));
            list.Add(new EasingOption(typeCapture, key, cmd));
        }

        return list;
    }
}
