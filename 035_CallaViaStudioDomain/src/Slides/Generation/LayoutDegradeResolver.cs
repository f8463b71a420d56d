using CallaVia.Studio.Domain.Slides.Registry;

namespace CallaVia.Studio.Domain.Slides.Generation;

/// <summary>
/// Applies a layout's declared <see cref="LayoutPreset.DegradeTargetId"/> fallback when a slide cannot supply the
/// usable slot content its layout requires. Conservative and purely declarative — no content surgery.
/// </summary>
public static class LayoutDegradeResolver
{
    /// <summary>
    /// <paramref name="layoutId"/> degrades to its declared degrade target only when fewer than
    /// <see cref="LayoutPreset.EffectiveMinAcceptableSlots"/> slots are filled AND the target resolves in
    /// <paramref name="theme"/>; otherwise it is returned unchanged as a non-degraded result.
    /// </summary>
    public static DegradeResult Resolve(SlideTheme theme, string layoutId, int filledSlotCount)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutId);
        LayoutPreset? preset = FindPreset(theme, layoutId);
        if (preset is null)
            return new DegradeResult(layoutId, false);
        // A slot count at or above the minimum keeps the requested layout.
        if (filledSlotCount >= preset.EffectiveMinAcceptableSlots)
            return new DegradeResult(layoutId, false);
        string? target = preset.DegradeTargetId;
        // A degrade target that is empty or missing from the theme leaves the requested layout in
        // place, so a slide is never moved to a layout the theme cannot render.
        if (target is { Length: > 0 } && FindPreset(theme, target) is not null)
            return new DegradeResult(target, true);
        return new DegradeResult(layoutId, false);
    }

    /// <summary>Ordinal match to mirror the registry's strict, case-sensitive id semantics (no invariant casing).</summary>
    private static LayoutPreset? FindPreset(SlideTheme theme, string layoutId)
    {
        // The first layout with a matching id wins if the theme holds duplicate ids.
        foreach (LayoutPreset preset in theme.Layouts)
        {
            if (string.Equals(preset.Id, layoutId, StringComparison.Ordinal))
                return preset;
        }

        return null;
    }
}

/// <summary>The layout id to use and whether it is a degrade target rather than the requested layout.</summary>
public readonly record struct DegradeResult(string LayoutId, bool Degraded);
