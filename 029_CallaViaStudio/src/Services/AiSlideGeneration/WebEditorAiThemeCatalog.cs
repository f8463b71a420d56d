/*
 * Holds the fixed set of AI themes the Web API accepts, each with a localization key.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>
/// Closed Web API Themes catalog consumed by the editor.
/// </summary>
internal static class WebEditorAiThemeCatalog
{
    public static ImmutableArray<AiThemeDescriptor> All { get; } =
    [
        new("warm-gamma", "AiGen_Theme_WarmGamma"),
        new("swiss-modern", "AiGen_Theme_SwissModern"),
        new("botanical", "AiGen_Theme_Botanical"),
        new("minimal", "AiGen_Theme_Minimal")
    ];

    /// <summary>
    /// Matching is exact and ordinal; null or different casing is unsupported.
    /// </summary>
    public static bool IsSupported(string? id)
        => id is not null
           && All.Any(theme => string.Equals(theme.Id, id, StringComparison.Ordinal));
}

/// <summary>
/// Pairs a Web API theme id with its display text key.
/// </summary>
internal sealed record AiThemeDescriptor(string Id, string LocalizationKey);
