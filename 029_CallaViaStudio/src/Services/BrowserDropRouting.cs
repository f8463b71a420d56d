/*
 * Turns drag-and-drop data into an http or https address and builds a browser scene element for
 * it. ReadAddress tries the platform URL formats in a fixed order and decodes raw bytes. It falls
 * back to the dropped plain text, and every candidate must pass ParseAddress. CreateElement parses
 * again, so only addresses that pass can reach an element.
 */
using System;
using System.Linq;
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

internal static class BrowserDropRouting
{
    // Firefox and Chrome offer URL data under different formats.
    private static readonly string[] UrlFormats =
    [
        "UniformResourceLocatorW",
        "text/x-moz-url",
        "text/uri-list",
        "public.url",
    ];

    internal static string? ReadAddress(IDataTransfer data)
    {
        foreach (var name in UrlFormats)
        {
            // Only platform-kind formats with exactly this identifier match; a format that is
            // absent is skipped.
            var format = data.Formats.FirstOrDefault(f => f.Kind == DataFormatKind.Platform && f.Identifier == name);
            if (format is null) continue;
            foreach (var item in data.GetItems(format))
            {
                var value = item.TryGetRaw(format);
                // The first two formats are decoded as UTF-16, the rest as UTF-8.
                string? raw = value switch
                {
                    string text => text,
                    byte[] bytes when name is "UniformResourceLocatorW" or "text/x-moz-url"
                        => System.Text.Encoding.Unicode.GetString(bytes),
                    byte[] bytes => System.Text.Encoding.UTF8.GetString(bytes),
                    _ => null,
                };
                if (raw is null) continue;
                // Native buffers can carry trailing NUL terminators, which would otherwise fail
                // the control-character check.
                raw = raw.TrimEnd('\0');
                // Only the first non-empty line that does not start with '#' is kept, since '#'
                // lines are comments in URI lists.
                if (name is "text/x-moz-url" or "text/uri-list")
                    raw = raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(line => !line.StartsWith('#'));
                // The first item that parses wins; otherwise the next item or format is tried.
                if (ParseAddress(raw) is { } address) return address;
            }
        }
        return ParseAddress(data.TryGetText());
    }

    internal static string? ParseAddress(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Rejects text with inner spaces or line breaks, such as "a b" or a multi-line block.
        if (text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return null;
        // Rejects other schemes, hostless URIs and any user-info part such as "user:pass@host".
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Example: canvas 800x600 with center (400,300) gives 800x540 and rect (0,30,800,540); a
    /// center near the edge can place part of the rect outside the canvas.
    /// </summary>
    internal static SceneElement CreateElement(string address, Size2D canvasSize, Vector2D center)
    {
        var normalized = ParseAddress(address) ?? throw new ArgumentException("Expected an HTTP(S) address.", nameof(address));
        const double defaultWidth = 960;
        const double defaultHeight = 540;
        var width = Math.Min(defaultWidth, canvasSize.Width);
        var height = Math.Min(defaultHeight, canvasSize.Height);
        return new SceneElement(
            Guid.NewGuid().ToString(),
            ElementType.Browser,
            new Rect2D(center.X - width / 2, center.Y - height / 2, width, height),
            new BrowserProperties
            {
                Address = normalized,
            });
    }
}
