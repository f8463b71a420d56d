/*
 * Routes pasted clipboard text. IsElementPackage detects JSON packages whose kind matches the
 * element codec. CreateTextOrBrowser turns any other text into a browser element if it parses as
 * an address, and otherwise into a text element centred in the scene.
 */
using System;
using System.Text.Json;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

internal static class ClipboardContentRouting
{
    internal static bool IsElementPackage(string? text)
    {
        // Oversized text throws instead of returning false, so it is never treated as plain text.
        // For null text the lifted comparison is false, so this check is skipped.
        if (text?.Length > CallaVia.Studio.ClipboardElementCodec.MaximumPackageCharacters)
            throw new JsonException($"Clipboard text exceeds {CallaVia.Studio.ClipboardElementCodec.MaximumPackageCharacters} characters.");
        // Only text whose first non-whitespace character is '{' gets parsed.
        if (string.IsNullOrWhiteSpace(text) || !text.AsSpan().TrimStart().StartsWith("{", StringComparison.Ordinal))
            return false;
        try
        {
            using var document = JsonDocument.Parse(text);
            // The property name matches case-insensitively, but the kind value must match exactly.
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name.Equals("kind", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    property.Value.GetString() == CallaVia.Studio.ClipboardElementCodec.Kind) return true;
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static SceneElement CreateTextOrBrowser(string text, Size2D size)
    {
        var location = new Vector2D(size.Width / 2, size.Height / 2);
        var address = BrowserDropRouting.ParseAddress(text);
        if (address is not null)
            return BrowserDropRouting.CreateElement(address, size, location);
        // The text box is capped at 960 by 540. For example, a 640x360 scene gets a 640x360 box at
        // 0,0.
        var width = Math.Min(960, size.Width);
        var height = Math.Min(540, size.Height);
        return new SceneElement(Guid.NewGuid().ToString(), ElementType.Text,
            new Rect2D(location.X - width / 2, location.Y - height / 2, width, height),
            new TextProperties { Text = text });
    }
}
