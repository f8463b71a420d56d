/*
 * Returns one page of font family names, drawn from the bundled families and the platform's
 * installed families. The names are de-duplicated and sorted without regard to case, filtered by a
 * case-insensitive substring, and each entry is flagged as bundled or not. The page carries the
 * offset of the next page, or null once the list is exhausted.
 */
using System.Linq;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Mcp;
using SkiaSharp;

namespace CallaVia.Studio.Services.Mcp;

internal static class McpFontService
{
    internal static McpFontPage List(string? filter, int offset, int limit)
    {
        if (offset < 0 || limit is < 1 or > 100 || filter?.Length > 128)
        {
            throw new ArgumentException("Use offset >= 0, limit 1..100 and a filter up to 128 characters.");
        }

        var bundled = SharedTypefaceCache.BundledFamilies.Keys;
        var installed = SKFontManager.Default.FontFamilies;
        var names = bundled.Concat(installed)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => string.IsNullOrEmpty(filter) || name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An offset equal to the count is allowed and yields an empty page with no next offset.
        if (offset > names.Length)
        {
            throw new ArgumentException("Offset is outside this font inventory.");
        }

        var items = names.Skip(offset).Take(limit)
            .Select(name => new McpFontInfo(name, SharedTypefaceCache.BundledFamilies.ContainsKey(name)))
            .ToArray();
        // With 25 names, offset 20 and limit 10 give 5 items, and 25 >= 25 gives null; offset 0
        // gives next offset 10.
        return new McpFontPage(items, offset + items.Length >= names.Length ? null : offset + items.Length);
    }
}
