/*
 * Collects the set of storage keys an exported presentation refers to. CollectKeys walks each
 * slide and adds its background image key. For every element in the supplied per-slide element
 * map, it adds the font paths that ElementFonts reads from text properties and the key that
 * ElementStorageKey picks.
 */
using System.Text.Json;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>Presentation export resource-reference helpers.</summary>
public static class ExportResources
{
    internal static IReadOnlyList<TextFontResource> ElementFonts(Element element)
    {
        // Only text elements can list embedded fonts, so other types return an empty list without
        // parsing their JSON.
        if (element.Type != ElementType.Text)
            return [];

        using var properties = JsonDocument.Parse(element.PropertiesJson);
        return VlspEmbeddedFonts.Read(properties.RootElement);
    }

    /// <summary>
    /// Media, map and formula elements use their attached asset's key. Any other element, or one of
    /// those types with no asset, falls back to the key extracted from PropertiesJson.
    /// </summary>
    public static string? ElementStorageKey(Element element)
        => element.Type is ElementType.Media or ElementType.Map or ElementType.Formula &&
            element.MediaAsset is not null
            ? element.MediaAsset.StorageKey
            : StorageKeyHelper.ExtractStorageKey(element.PropertiesJson);

    public static HashSet<string> CollectKeys(
        Presentation presentation,
        IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements)
    {
        // Keys are compared by ordinal comparison, so keys that differ only in case stay separate.
        HashSet<string> keys = new(StringComparer.Ordinal);
        foreach (var slide in presentation.Slides)
        {
            if (!string.IsNullOrEmpty(slide.BackgroundImageKey))
                keys.Add(slide.BackgroundImageKey);

            // A slide with no entry in the map adds only its background key.
            if (!effectiveElements.TryGetValue(slide.Id, out var elements))
                continue;

            foreach (var element in elements)
            {
                foreach (var font in ElementFonts(element))
                    keys.Add(font.Path);

                var storageKey = ElementStorageKey(element);
                if (!string.IsNullOrEmpty(storageKey))
                    keys.Add(storageKey);
            }
        }

        return keys;
    }
}
