/*
 * Keeps five slide themes, built once at class initialization, and finds them by identifier with
 * ordinal, case-sensitive matching. Palette and layout lookups first resolve the theme, then scan
 * its lists for an exact id; a miss or a null or empty id yields null rather than an exception.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides.Registry;

public static class ThemeRegistry
{
    /// <summary>
    /// Static initializers run in textual order, so these five must stay above s_themes, which
    /// reads their Id values.
    /// </summary>
    private static readonly SlideTheme s_editorial = EditorialMonocleTheme.Build();
    private static readonly SlideTheme s_swiss = SwissInternationalTheme.Build();
    private static readonly SlideTheme s_keynote = KeynoteCleanTheme.Build();
    private static readonly SlideTheme s_brutalist = BrutalistConstructionTheme.Build();
    private static readonly SlideTheme s_retro = RetroQuarterlyReviewTheme.Build();
    /// <summary>
    /// Indexer assignment means a repeated Id would overwrite the earlier theme, leaving fewer keys
    /// than All holds.
    /// </summary>
    private static readonly FrozenDictionary<string, SlideTheme> s_themes = (
        new Dictionary<string, SlideTheme>(5, StringComparer.Ordinal)
        {
            [s_editorial.Id] = s_editorial,
            [s_swiss.Id] = s_swiss,
            [s_keynote.Id] = s_keynote,
            [s_brutalist.Id] = s_brutalist,
            [s_retro.Id] = s_retro
        }).ToFrozenDictionary(StringComparer.Ordinal);

    public static ImmutableArray<SlideTheme> All { get; } = ImmutableArray.Create(
        s_editorial,
        s_swiss,
        s_keynote,
        s_brutalist,
        s_retro);

    public static SlideTheme? TryGet(string id)
    {
        // Dictionary lookup throws on a null key, so null and empty ids return null here.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        return s_themes.TryGetValue(id, out SlideTheme? theme) ? theme : null;
    }

    public static Palette? TryGetPalette(string themeId, string paletteId)
    {
        SlideTheme? theme = TryGet(themeId);

        if (theme is null || string.IsNullOrEmpty(paletteId))
        {
            return null;
        }

        // Linear scan; if two palettes share an id, the first one in LockedPalettes wins.
        foreach (Palette palette in theme.LockedPalettes)
        {
            if (string.Equals(palette.Id, paletteId, StringComparison.Ordinal))
            {
                return palette;
            }
        }

        return null;
    }

    public static LayoutPreset? TryGetLayout(string themeId, string layoutId)
    {
        SlideTheme? theme = TryGet(themeId);

        if (theme is null || string.IsNullOrEmpty(layoutId))
        {
            return null;
        }

        foreach (LayoutPreset preset in theme.Layouts)
        {
            if (string.Equals(preset.Id, layoutId, StringComparison.Ordinal))
            {
                return preset;
            }
        }

        return null;
    }
}
