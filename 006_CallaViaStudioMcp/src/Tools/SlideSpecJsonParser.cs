/*
 * Parses deck JSON into an immutable list of SlideSpec values, one per array element, in order.
 * The root and each slide are checked for shape, and slots are copied into an ordinal dictionary.
 * The Required and Optional helpers read the string properties, so every shape problem surfaces as
 * InvalidOperationException.
 */
using System.Collections.Immutable;
using System.Text.Json;
using CallaVia.Studio.Domain.Slides;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Reads the strict <c>{ "slides": [{ title, layoutId, paletteId, zone?, slots: { role: text } }] }</c>
/// deck shape. Malformed JSON throws JsonException; a wrong shape throws InvalidOperationException.
/// </summary>
internal static class SlideSpecJsonParser
{
    internal static ImmutableArray<SlideSpec> Parse(string specJson)
    {
        // Depth 16 bounds nesting; an empty slides array yields an empty result.
        using var document = JsonDocument.Parse(specJson, new JsonDocumentOptions { MaxDepth = 16 });
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("slides", out var slides) ||
            slides.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Expected an object with a \"slides\" array.");
        var specs = ImmutableArray.CreateBuilder<SlideSpec>();
        foreach (var slide in slides.EnumerateArray())
        {
            if (slide.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Each slide must be an object.");
            var slots = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
            if (slide.TryGetProperty("slots", out var slotValues))
            {
                if (slotValues.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException("slots must be an object of role to text.");
                // Slot names compare ordinally; a name repeated in the JSON keeps its last value
                // because the indexer overwrites the earlier one.
                foreach (var slot in slotValues.EnumerateObject())
                    slots[slot.Name] = slot.Value.ValueKind == JsonValueKind.String
                        ? slot.Value.GetString()!
                        : throw new InvalidOperationException($"Slot '{slot.Name}' must be a string.");
            }
            // Arguments follow SlideSpec's positional order: layoutId, paletteId, title, slots,
            // zone; other slide properties are not read.
            specs.Add(new SlideSpec(
                Required(slide, "layoutId"),
                Required(slide, "paletteId"),
                Optional(slide, "title"),
                slots.ToImmutable(),
                Optional(slide, "zone")));
        }
        return specs.ToImmutable();
    }

    /// <summary>
    /// A missing, null or empty value is refused, so layoutId and paletteId are always non-empty.
    /// </summary>
    private static string Required(JsonElement slide, string name) =>
        Optional(slide, name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"Each slide needs a \"{name}\" string.");

    /// <summary>
    /// Missing and null both give null; any non-string kind, such as a number, throws.
    /// </summary>
    private static string? Optional(JsonElement slide, string name) =>
        !slide.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null ? null
        : value.ValueKind == JsonValueKind.String ? value.GetString()
        : throw new InvalidOperationException($"\"{name}\" must be a string.");
}
