using System.Globalization;
using System.Text.Json;
using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Services.Handlers;

/// <summary>
/// Readers for the serialized property values the element handlers share: point lists written as
/// [{x,y},...] and colours written as "#RRGGBB" or "#AARRGGBB".
/// </summary>
internal static class ElementHandlerHelpers
{
    /// <summary>
    /// The points of a [{x,y},...] value (parsed JSON or deserialized dictionaries); null when the
    /// value is no such list (a flat x,y number list, as a stroke saves its points, is not). Entries
    /// without two finite coordinates are skipped.
    /// </summary>
    internal static List<Point2D>? ExtractPoints(object? value)
    {
        switch (value)
        {
            case JsonElement { ValueKind: JsonValueKind.Array } array
                when !array.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.Number):
                var fromJson = new List<Point2D>(array.GetArrayLength());
                foreach (var item in array.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("x", out var x) && x.TryGetDouble(out var px)
                        && item.TryGetProperty("y", out var y) && y.TryGetDouble(out var py)
                        && double.IsFinite(px) && double.IsFinite(py))
                        fromJson.Add(new Point2D(px, py));
                return fromJson;
            case IEnumerable<object?> items when value is not string && !items.Any(item => item is double):
                var fromObjects = new List<Point2D>();
                foreach (var item in items)
                    if (item is IReadOnlyDictionary<string, object?> point
                        && TryNumber(point.GetValueOrDefault("x"), out var ox)
                        && TryNumber(point.GetValueOrDefault("y"), out var oy))
                        fromObjects.Add(new Point2D(ox, oy));
                return fromObjects;
            default:
                return null;
        }
    }

    /// <summary>The colour under <paramref name="key"/>, or null when it is absent or no hex colour.</summary>
    internal static (byte R, byte G, byte B, byte A)? GetColorBytes(IReadOnlyDictionary<string, object?> properties, string key)
    {
        var text = properties.GetValueOrDefault(key) switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null,
        };
        if (text is null || !text.StartsWith('#')) return null;
        var hex = text.AsSpan(1);
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            return null;
        if (hex.Length == 6) argb |= 0xFF000000;
        return ((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
    }

    private static bool TryNumber(object? value, out double number)
    {
        number = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            JsonElement { ValueKind: JsonValueKind.Number } e => e.GetDouble(),
            _ => double.NaN,
        };
        return double.IsFinite(number);
    }
}
