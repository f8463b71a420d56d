/*
 * Reduces UI values, resource keys and type names to tagged McpUiValue kinds so that diagnostics
 * carry only bounded, recognised data. Free text passes through Text, which cuts it to
 * MaximumTextLength and hides it completely if it looks like a path or an address. Encode maps
 * primitives, layout structs, colors, brushes and theme variants to named kinds. Anything else
 * gets an "opaque" kind that carries only a type name, and Encode returns "redacted" when the
 * caller flags the value as sensitive.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>Bounded allow-list for UI action arguments/results and diagnostics.</summary>
internal static partial class McpUiSafeValue
{
    /// <summary>
    /// Longer strings keep only their first 512 characters, and Encode then marks them as
    /// truncated.
    /// </summary>
    internal const int MaximumTextLength = 512;

    /// <summary>
    /// Matches, ignoring case and anywhere in the text, a drive root such as "C:\", a UNC "\\"
    /// prefix, a /home/, /users/, /tmp/ or /var/ segment, or an http(s), rtmp(s), srt or file URL.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:[a-z]:[\\/]|\\\\|/(?:home|users|tmp|var)/|(?:https?|rtmps?|srt|file)://)", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex PrivateLocation();

    /// <summary>
    /// This is a case-insensitive substring test, so names such as "AccessToken" or
    /// "DbPasswordHash" also match.
    /// </summary>
    internal static bool IsSensitive(string name) =>
        name.Contains("password", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("token", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("apikey", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("licensekey", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Truncation runs first, so only the first 512 characters are searched. A match replaces the
    /// whole string, so "log at C:/tmp/x" becomes "[private-location]".
    /// </summary>
    internal static string Text(string value) => PrivateLocation().IsMatch(value = value.Length > MaximumTextLength ? value[..MaximumTextLength] : value) ? "[private-location]" : value;

    /// <summary>
    /// Only Type objects of the same runtime class as typeof(object) are named, and any other Type
    /// implementation yields "[opaque-type]".
    /// </summary>
    internal static string TypeName(Type type, bool fullName = true) =>
        type.GetType() != typeof(object).GetType() ? "[opaque-type]" : Text(fullName ? type.FullName ?? type.Name : type.Name);

    /// <summary>
    /// A key that is neither a primitive nor a runtime Type reveals only its class name, which
    /// TypeName filters in turn.
    /// </summary>
    internal static McpUiValue ResourceKey(object key) => key switch
    {
        string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or decimal or double or float => Encode(key),
        Type type when type.GetType() == typeof(object).GetType() => new("type", TypeName(type)),
        _ => new("opaque", TypeName: TypeName(key.GetType()))
    };

    /// <summary>
    /// NaN and the infinities become invariant strings such as "NaN" or "Infinity", while finite
    /// values stay doubles.
    /// </summary>
    private static object Number(double value) => double.IsFinite(value) ? value : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The text arm sets Truncated from the original length, so a 600-character string gives 512
    /// characters with Truncated set to true. The brush and font-family arms need the exact class,
    /// so subclasses fall through to "opaque", as do theme variants other than Light, Dark and
    /// Default.
    /// </summary>
    internal static McpUiValue Encode(object? value, bool sensitive = false) => !sensitive ? value switch
    {
        null => new("null"),
        string text => new("text", Text(text), Truncated: text.Length > MaximumTextLength),
        bool boolean => new("boolean", boolean),
        byte or sbyte or short or ushort or int or uint or long or ulong or decimal => new("number", value),
        double number => new("number", Number(number)),
        float number => new("number", float.IsFinite(number) ? (object)number : number.ToString(CultureInfo.InvariantCulture)),
        FontWeight weight => new("fontWeight", (int)weight),
        ThemeVariant theme => theme == ThemeVariant.Light ? new("themeVariant", "Light") :
            theme == ThemeVariant.Dark ? new("themeVariant", "Dark") :
            theme == ThemeVariant.Default ? new("themeVariant", "Default") : new("opaque", TypeName: value.GetType().FullName),
        Type type when type.GetType() == typeof(object).GetType() => new("type", TypeName(type)),
        Enum enumValue => new("enum", enumValue.ToString(), TypeName: enumValue.GetType().FullName),
        Point point => new("point", new { x = Number(point.X), y = Number(point.Y) }),
        Vector vector => new("vector", new { x = Number(vector.X), y = Number(vector.Y) }),
        Size size => new("size", new { width = Number(size.Width), height = Number(size.Height) }),
        Rect rect => new("rect", new { x = Number(rect.X), y = Number(rect.Y), width = Number(rect.Width), height = Number(rect.Height) }),
        Thickness margin => new("thickness", new { left = Number(margin.Left), top = Number(margin.Top), right = Number(margin.Right), bottom = Number(margin.Bottom) }),
        CornerRadius radius => new("cornerRadius", new { topLeft = Number(radius.TopLeft), topRight = Number(radius.TopRight), bottomLeft = Number(radius.BottomLeft), bottomRight = Number(radius.BottomRight) }),
        Color color => new("color", color.ToString()),
        SolidColorBrush brush when brush.GetType() == typeof(SolidColorBrush) => new("solidColorBrush", new { color = brush.Color.ToString(), opacity = Number(brush.Opacity) }),
        ImmutableSolidColorBrush brush when brush.GetType() == typeof(ImmutableSolidColorBrush) => new("solidColorBrush", new { color = brush.Color.ToString(), opacity = Number(brush.Opacity) }),
        FontFamily family when family.GetType() == typeof(FontFamily) => new("fontFamily", Text(family.Name)),
        _ => new("opaque", TypeName: value.GetType().FullName)
    } : new("redacted");
}
