/*
 * Turns an element's properties JSON into a dictionary of plain .NET values for checking
 * parameters. Parse handles the top-level object and returns an empty dictionary for blank,
 * non-object or malformed input. Convert recursively maps each node to a string, bool, number,
 * list or nested dictionary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Парсер PropertiesJson в Dictionary для проверки параметров элементов.
/// </summary>
internal static class VlspPropertiesParser
{
    /// <summary>
    /// Парсит PropertiesJson.
    /// </summary>
    /// <param name="json">JSON-строка свойств элемента.</param>
    /// <returns>Словарь параметров (вложенные объекты сохраняются как <see cref="Dictionary{TKey, TValue}"/>, массивы — как списки).</returns>
    public static Dictionary<string, object> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, object>();

        try
        {
            // A root that is an array, a scalar or the literal null yields an empty dictionary.
            if (JsonNode.Parse(json) is not JsonObject obj)
                return new Dictionary<string, object>();

            var dict = new Dictionary<string, object>();
            foreach (var kvp in obj)
            {
                // JSON null properties are dropped rather than stored, so an explicit null looks
                // the same as a missing key.
                if (kvp.Value == null) continue;
                dict[kvp.Key] = Convert(kvp.Value)!;
            }
            return dict;
        }
        catch (JsonException)
        {
            return new Dictionary<string, object>();
        }
    }

    private static object? Convert(JsonNode node)
    {
        // The order of checks matters: numbers are tried as int before long and double, so 5
        // becomes int, 3000000000 becomes long and 1.5 becomes double. Null items in arrays and
        // objects are removed, and any value none of the typed checks accepts falls back to its
        // JSON text.
        return node switch
        {
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            JsonValue v when v.TryGetValue<bool>(out var b) => b,
            JsonValue v when v.TryGetValue<int>(out var i) => i,
            JsonValue v when v.TryGetValue<long>(out var l) => l,
            JsonValue v when v.TryGetValue<double>(out var d) => d,
            JsonArray a => a.Where(n => n != null).Select(n => Convert(n!)).ToList(),
            JsonObject o => o.Where(kvp => kvp.Value != null)
                .ToDictionary(kvp => kvp.Key, kvp => Convert(kvp.Value!)),
            _ => node.ToJsonString(),
        };
    }
}
