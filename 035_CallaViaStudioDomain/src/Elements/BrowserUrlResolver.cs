namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Resolves whatever the user typed into a navigable URL: a full URL passes
/// through unchanged, a bare host gains an https scheme, and anything else
/// becomes a search query against the configured engine template.
/// </summary>
public static class BrowserUrlResolver
{
    public const string DefaultSearchTemplate = "https://duckduckgo.com/?q={0}";

    public static string Resolve(string? input, string? searchTemplate = null)
    {
        var text = input?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return "about:blank";

        if (HasScheme(text))
            return text;

        if (LooksLikeHost(text))
            return "https://" + text;

        // A null or whitespace template falls back to the default. The escaped text fills its {0}
        // slot through string.Format.
        var template = string.IsNullOrWhiteSpace(searchTemplate)
            ? DefaultSearchTemplate
            : searchTemplate;
        return string.Format(template, Uri.EscapeDataString(text));
    }

    private static bool HasScheme(string s)
    {
        // Any "://" anywhere counts as a scheme. The listed prefixes cover schemes written without
        // slashes.
        if (s.Contains("://", StringComparison.Ordinal))
            return true;
        return s.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("chrome:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("view-source:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeHost(string s)
    {
        if (s.Contains(' '))
            return false;
        // localhost has no dot, so it is accepted by name: alone, with a port, or with a path.
        if (s.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("localhost/", StringComparison.Ordinal))
            return true;

        var head = s;
        // Only the part before the first '/', '?' or '#' is checked, so the path and query may
        // hold other characters as long as there are no spaces.
        var splitAt = head.IndexOfAny(new[] { '/', '?', '#' });
        if (splitAt > 0)
            head = head[..splitAt];

        var lastDot = head.LastIndexOf('.');
        // The host part needs a dot that is neither first nor last: "a.b" passes, while ".com" and
        // "site." fail.
        if (lastDot <= 0 || lastDot >= head.Length - 1)
            return false;

        // Only letters, digits, '-', '.', ':' (for a port) and '_' are allowed in the host part.
        foreach (var c in head)
        {
            if (!(char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_'))
                return false;
        }

        return true;
    }
}
