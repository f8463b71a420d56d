/*
 * Turns Avalonia selectors into bounded, redacted text, and turns small JSON values into typed UI
 * property values. McpUiSelectorDescription reads a selector's private fields by reflection. It
 * recurses into nested selectors under a shared call budget and a depth cap, and passes every
 * fragment through McpUiSafeValue.Text. McpUiValueParser checks the JSON size and the target type
 * against a fixed allow-list before reading any value. It then maps the root element to one
 * supported CLR or Avalonia type, throwing rather than guessing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Services.Mcp;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpUiSelectorDescription
{
    internal static string Format(Selector selector)
        => McpUiSafeValue.Text(Describe(selector, 0, new()));
    /// <summary>
    /// Builds a TypeName{field=value;...} string from the fields declared on the selector's
    /// concrete type; nested selectors are described by recursive calls that share one Budget
    /// instance.
    /// </summary>
    private static string Describe(Selector selector, int depth, Budget budget)
    {
        // Depth 0 to 11 is described and depth 12 becomes opaque. The budget is decremented only
        // once the support and depth checks pass, so 64 calls succeed and the 65th returns
        // [opaque-selector]. Selector types from outside Avalonia's assembly are never reflected
        // over.
        if (!McpAvalonia12Diagnostics.IsSupported || depth >= 12 || --budget.Remaining < 0
            || selector.GetType().Assembly != typeof(AvaloniaObject).Assembly) return "[opaque-selector]";
        var fields = selector.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        // Checks every field before any part is built, so one sensitive or DataContext property
        // hides this whole selector; nested selectors are checked again in their own calls.
        foreach (var field in fields)
            if (field.GetValue(selector) is AvaloniaProperty property && (McpUiSafeValue.IsSensitive(property.Name) || property.Name == nameof(Control.DataContext)))
                return "[redacted-selector]";
        var parts = new List<string>();
        // The stable sort moves the chain fields (_previous, _parent, _ancestor) to the end so the
        // selector's own fields come first. Take(16) is applied before the _selectorString skip,
        // so at most 16 fields are considered.
        foreach (var field in fields.OrderBy(field => field.Name is "_previous" or "_parent" or "_ancestor" ? 1 : 0).Take(16))
        {
            if (field.Name == "_selectorString") continue;
            var value = field.GetValue(selector);
            string text = value switch
            {
                Selector child => Describe(child, depth + 1, budget),
                AvaloniaProperty p => p.Name,
                Type type => McpUiSafeValue.TypeName(type, true),
                List<string> names when names.GetType() == typeof(List<string>) => string.Join("", names.Take(32).Select(name => McpUiSafeValue.Text(name.StartsWith(':') ? name : "." + name))),
                Selector[] children => string.Join(" | ", children.Take(16).Select(child => Describe(child, depth + 1, budget))),
                List<Selector> children when children.GetType() == typeof(List<Selector>) => string.Join(" | ", children.Take(16).Select(child => Describe(child, depth + 1, budget))),
                AvaloniaObject obj => JsonSerializer.Serialize(new McpUiValue("opaque", null, obj.GetType().FullName, false)),
                _ => JsonSerializer.Serialize(McpUiSafeValue.Encode(value, false))
            };
            // Each fragment is sanitized again here, and the joined result once more on return,
            // because child text nests inside parent text.
            parts.Add(field.Name + "=" + McpUiSafeValue.Text(text));
        }
        return McpUiSafeValue.Text(selector.GetType().Name + "{" + string.Join(";", parts) + "}");
    }
    /// <summary>
    /// A class rather than a counter parameter, so decrements made deep in the recursion are seen
    /// by sibling branches.
    /// </summary>
    private sealed class Budget { internal int Remaining = 64; }
}

internal static class McpUiValueParser
{
    internal static object? Parse(string json, Type targetType)
    {
        // A null string also fails this pattern. The length cap and MaxDepth 8 bound the parse
        // cost before the type is looked at.
        if (json is not { Length: <= 4096 }) throw new ArgumentException("A bounded JSON value is required.", nameof(json));
        using var doc = JsonDocument.Parse(json, new() { MaxDepth = 8 });
        var element = doc.RootElement;
        var underlying = Nullable.GetUnderlyingType(targetType);
        var type = underlying ?? targetType;
        // The allow-list check comes before the null check, so null for an unsupported type still
        // throws NotSupportedException.
        if (!Supported(type)) throw new NotSupportedException("This UI property type has no safe value parser. CLR activation, custom converters and XAML execution are not performed.");
        if (element.ValueKind == JsonValueKind.Null)
        {
            // Null is accepted for reference types and Nullable<T> but rejected for plain value
            // types.
            if (targetType.IsValueType && underlying is null) throw new ArgumentException("A non-nullable UI property cannot accept null.", nameof(json));
            return null;
        }
        if (type == typeof(string)) return element.GetString();
        if (type == typeof(bool)) return element.GetBoolean();
        if (type == typeof(byte)) return element.GetByte();
        if (type == typeof(sbyte)) return element.GetSByte();
        if (type == typeof(short)) return element.GetInt16();
        if (type == typeof(ushort)) return element.GetUInt16();
        if (type == typeof(int)) return element.GetInt32();
        if (type == typeof(uint)) return element.GetUInt32();
        if (type == typeof(long)) return element.GetInt64();
        if (type == typeof(ulong)) return element.GetUInt64();
        if (type == typeof(decimal)) return element.GetDecimal();
        if (type == typeof(double)) return Double(element);
        // NaN and the infinities pass through. Finite values outside the single range throw
        // instead of becoming infinity, for example 1e39.
        if (type == typeof(float)) { double d = Double(element); if (double.IsFinite(d) && (d > float.MaxValue || d < float.MinValue)) throw new ArgumentException("The value exceeds the single-precision range.", nameof(json)); return (float)d; }
        // Takes a JSON number or a digits-only string, with no sign or whitespace under
        // NumberStyles.None, so "700" gives weight 700. Other strings fall through to the later
        // branches.
        if (type == typeof(FontWeight) && (element.ValueKind == JsonValueKind.Number || element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            int weight = element.ValueKind == JsonValueKind.Number ? element.GetInt32() : int.Parse(element.GetString()!, NumberStyles.None, CultureInfo.InvariantCulture);
            if (weight < 1 || weight > 1000) throw new ArgumentException("Font weight must be in 1..1000.", nameof(json));
            return (FontWeight)weight;
        }
        if (type.IsEnum)
        {
            string? name = element.GetString();
            // Requiring an exact defined name, ignoring case, keeps Enum.TryParse from accepting
            // numeric strings or comma-joined names.
            if (name is null || !Enum.GetNames(type).Contains(name, StringComparer.OrdinalIgnoreCase) || !Enum.TryParse(type, name, true, out var value))
                throw new ArgumentException("Use one defined enumeration name.", nameof(json));
            return value;
        }
        if (element.ValueKind != JsonValueKind.String) throw new ArgumentException("Use an invariant JSON string for structured UI values.", nameof(json));
        string text = element.GetString()!;
        if (type == typeof(Color)) return Color.Parse(text);
        // Matching is case-sensitive, so "dark" is rejected.
        if (type == typeof(ThemeVariant)) return text switch { "Light" => ThemeVariant.Light, "Dark" => ThemeVariant.Dark, "Default" => ThemeVariant.Default, _ => throw new ArgumentException("Use Light, Dark or Default; custom theme keys are not activated.", nameof(json)) };
        // Every brush type yields a new SolidColorBrush built from the parsed colour.
        if (type == typeof(IBrush) || type == typeof(ISolidColorBrush) || type == typeof(SolidColorBrush)) return new SolidColorBrush(Color.Parse(text));
        if (type == typeof(Thickness)) return Thickness.Parse(text);
        if (type == typeof(CornerRadius)) return CornerRadius.Parse(text);
        if (type == typeof(Point)) return Point.Parse(text);
        if (type == typeof(Vector)) return Vector.Parse(text);
        if (type == typeof(Size)) return Size.Parse(text);
        if (type == typeof(Rect)) return Rect.Parse(text);
        if (type == typeof(FontFamily)) return FontFamily.Parse(text);
        throw new NotSupportedException("This UI property type has no safe value parser. CLR activation, custom converters and XAML execution are not performed.");
    }
    private static bool Supported(Type type) => type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(ThemeVariant) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(decimal) || type == typeof(double) || type == typeof(float) || type == typeof(Color) || type == typeof(IBrush) || type == typeof(ISolidColorBrush) || type == typeof(SolidColorBrush) || type == typeof(Thickness) || type == typeof(CornerRadius) || type == typeof(Point) || type == typeof(Vector) || type == typeof(Size) || type == typeof(Rect) || type == typeof(FontFamily) || type == typeof(FontWeight);
    /// <summary>
    /// Numbers must be finite. Non-finite values need the exact strings NaN, Infinity or -Infinity,
    /// and any other string, such as "1.5", throws.
    /// </summary>
    private static double Double(JsonElement value) { if (value.ValueKind == JsonValueKind.Number) { double d = value.GetDouble(); if (!double.IsFinite(d)) throw new ArgumentException("Non-finite numbers require an explicit string value."); return d; } return value.GetString() switch { "NaN" => double.NaN, "Infinity" => double.PositiveInfinity, "-Infinity" => double.NegativeInfinity, _ => throw new ArgumentException("Use a JSON number, or an explicit NaN/Infinity/-Infinity string.") }; }
}
