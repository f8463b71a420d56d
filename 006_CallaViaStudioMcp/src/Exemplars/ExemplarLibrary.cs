using System.Collections.Immutable;

namespace CallaVia.Studio.Mcp.Exemplars;

/// <summary>
/// A curated filled example of one theme layout, showing the content cadence of its slots.
/// </summary>
internal sealed record Exemplar(
    string ThemeId,
    string LayoutId,
    string Language,
    string PaletteId,
    string Zone,
    ImmutableArray<string> Tags,
    string Source,
    ImmutableDictionary<string, string> Slots,
    string? Notes,
    int Rank);

internal static class ExemplarLibrary
{
    /// <summary>
    /// The curated set bundled with this build. It ships empty, so theme_get_layout reports a null
    /// exemplar until entries are added here.
    /// </summary>
    private static readonly ImmutableArray<Exemplar> Entries = [];

    /// <summary>Best-ranked exemplars for one theme layout, at most <paramref name="count"/>.</summary>
    internal static IEnumerable<Exemplar> GetTop(string themeId, string layoutId, int count) =>
        Entries.Where(entry => entry.ThemeId == themeId && entry.LayoutId == layoutId)
            .OrderBy(entry => entry.Rank)
            .Take(count);
}
