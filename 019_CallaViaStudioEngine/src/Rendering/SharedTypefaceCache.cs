/*
 * Turns a CSS-like comma-separated font stack, a weight and a slant into an SKTypeface, and caches
 * each result for the whole process. Resolve walks the stack once, looking for a bundled theme
 * family, a generic keyword, an installed family or an installed "family style" face name. If
 * nothing matches, it walks the stack again for Office font substitutes and finally falls back to
 * the default family. The cache is keyed by the resolved value, not the input text, so different
 * stacks that resolve alike share one typeface. The installed family and face tables are built
 * lazily on first use, and the face table reads the family table.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

internal static class SharedTypefaceCache
{
    /// <summary>
    /// Values are Lazy so that when threads race in GetOrAdd, Create runs only for the Lazy that
    /// wins; a losing wrapper is dropped without being evaluated.
    /// </summary>
    private static readonly ConcurrentDictionary<ResolvedTypeface, Lazy<SKTypeface>> _cache = new();
    private static readonly Lazy<Dictionary<string, string>> _installedFamilies = new(CreateInstalledFamilies);
    private static readonly Lazy<Dictionary<string, ResolvedTypeface>> _installedFaces = new(CreateInstalledFaces);
    private static readonly Lazy<string> _defaultFamily = new(() => SKTypeface.Default.FamilyName);
    internal static IReadOnlyDictionary<string, string> BundledFamilies { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Playfair Display"] = "PlayfairDisplay",
            ["Onest"] = "Onest",
            ["JetBrains Mono"] = "JetBrainsMono",
        };
    /// <summary>
    /// Counts Create calls and is read with Interlocked, so concurrent creations are counted
    /// correctly.
    /// </summary>
    private static long _createdTypefaces;
    internal static int Count => _cache.Count;
    internal static long CreatedTypefaces => Interlocked.Read(ref _createdTypefaces);
    internal static bool IsInstalledFamilyOrFace(string name) =>
        _installedFamilies.Value.ContainsKey(name)
        || _installedFaces.Value.ContainsKey(name);

    public static SKTypeface Get(string family, int weight, bool italic) =>
        Get(family, weight, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

    public static SKTypeface Get(string family, int weight, SKFontStyleSlant slant)
    {
        var resolved = Resolve(family, weight, slant);
        // Example: "'Onest', sans-serif" at weight 700 italic resolves to (Onest, 700, Italic,
        // Bundled); a later "Onest" request with the same weight and slant hits that same entry.
        return _cache.GetOrAdd(resolved, key => new Lazy<SKTypeface>(
            () => Create(key),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// Runs the same resolution as Get but only checks the cache, so it never creates a typeface.
    /// </summary>
    internal static bool IsCached(string family, int weight, bool italic)
    {
        var resolved = Resolve(family, weight, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        return _cache.ContainsKey(resolved);
    }

    private static ResolvedTypeface Resolve(string familyStack, int weight, SKFontStyleSlant slant)
    {
        // Rejects undefined values such as (SKFontStyleSlant)7 before they can become cache keys.
        if (!Enum.IsDefined(slant)) throw new ArgumentOutOfRangeException(nameof(slant));
        // Out-of-range weights share keys with the limits, so 1200 resolves as 1000 and -5 as 0.
        weight = Math.Clamp(weight, 0, 1000);
        var installed = _installedFamilies.Value;
        // Per candidate, the checks run bundled, generic, installed family, then installed face,
        // and the first candidate matching any of them wins, so earlier stack entries take
        // priority.
        foreach (var candidate in (familyStack ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Strips quotes so that "\"Playfair Display\"" matches its bundled entry.
            var family = candidate.Trim().Trim('"', '\'');
            if (family.Length == 0) continue;
            if (BundledThemeFamily(family) is { } bundled)
                return new(bundled, weight, slant, true);
            // Every generic keyword, serif and monospace included, maps to the one default family.
            if (family.Equals("system-ui", StringComparison.OrdinalIgnoreCase)
                || family.Equals("-apple-system", StringComparison.OrdinalIgnoreCase)
                || family.Equals("BlinkMacSystemFont", StringComparison.OrdinalIgnoreCase)
                || family.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)
                || family.Equals("serif", StringComparison.OrdinalIgnoreCase)
                || family.Equals("monospace", StringComparison.OrdinalIgnoreCase))
                return new(_defaultFamily.Value, weight, slant);
            if (installed.TryGetValue(family, out var resolved))
                return new(resolved, weight, slant);
            // For a face name, weight 400 and Upright count as unspecified and keep the face's own
            // values. A weight-700 face asked for at 400 stays 700, but asked for at 900 becomes
            // 900; the face's width carries over through with.
            if (_installedFaces.Value.TryGetValue(family, out var face))
            {
                return face with
                {
                    Weight = weight == 400 ? face.Weight : weight,
                    Slant = slant == SKFontStyleSlant.Upright ? face.Slant : slant,
                };
            }
        }
        // This second pass runs only when no candidate matched directly, so an installed family
        // later in the stack beats an Office substitute for an earlier one.
        foreach (var candidate in (familyStack ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var family = candidate.Trim().Trim('"', '\'');
            var resolved = ResolveOfficeFontFallback(family, installed.ContainsKey);
            if (resolved is not null)
            {
                // Aptos Light at the default 400 asks for 300 so that a substitute such as Calibri
                // renders lighter; any other weight passes through.
                var fallbackWeight = family.Equals("Aptos Light", StringComparison.OrdinalIgnoreCase) && weight == 400
                    ? 300
                    : weight;
                // The fallback was tested with ContainsKey, so the indexer succeeds and returns
                // the installed spelling of the name.
                return new(installed[resolved], fallbackWeight, slant);
            }
        }
        return new(_defaultFamily.Value, weight, slant);
    }
    private static SKTypeface Create(ResolvedTypeface key)
    {
        Interlocked.Increment(ref _createdTypefaces);
        if (key.Bundled)
        {
            // Only Regular and Bold files exist, so weights of 600 and above pick Bold and
            // everything below picks Regular; for example, 500 gives Regular.
            var weightName = key.Weight >= 600 ? "Bold" : "Regular";
            // No italic Onest file is bundled, so Onest keeps its upright file.
            if (key.Slant != SKFontStyleSlant.Upright && key.Family != "Onest")
            {
                weightName = weightName == "Bold" ? "BoldItalic" : "Italic";
            }
            var suffix = $"{key.Family}-{weightName}.ttf";
            var assembly = typeof(SharedTypefaceCache).Assembly;
            // Single throws if no resource, or more than one resource, ends with the suffix.
            var resourceName = assembly.GetManifestResourceNames().Single(name =>
                name.EndsWith($"Rendering.Fonts.{suffix}", StringComparison.Ordinal));
            using var sourceStream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidDataException($"Bundled font {suffix} is missing.");
            // The font bytes are read fully into memory before decoding.
            using var buffer = new MemoryStream();
            sourceStream.CopyTo(buffer);
            using var data = SKData.CreateCopy(buffer.ToArray());
            return SKTypeface.FromData(data)
                ?? throw new InvalidDataException($"Bundled font {suffix} cannot be decoded.");
        }
        // An installed family that cannot be matched yields the default typeface instead of null.
        return SKTypeface.FromFamilyName(key.Family, key.Weight, key.Width, key.Slant)
            ?? SKTypeface.Default;
    }
    private static Dictionary<string, ResolvedTypeface> CreateInstalledFaces()
    {
        var faces = new Dictionary<string, ResolvedTypeface>(StringComparer.OrdinalIgnoreCase);
        // Each family's style set is disposed once its styles have been enumerated.
        foreach (var family in _installedFamilies.Value.Values)
        using (var styleSet = SKFontManager.Default.GetFontStyles(family))
        {
            for (var index = 0; index < styleSet.Count; index++)
            {
                // Styles with no name are skipped because the face key is built from that name.
                var styleName = styleSet.GetStyleName(index); if (string.IsNullOrWhiteSpace(styleName)) continue;
                using var style = styleSet[index];
                var resolved = new ResolvedTypeface(family, style.Weight, style.Slant, Width: style.Width);
                var face = $"{family} {styleName}";
                // TryAdd keeps the first style when two faces produce the same name.
                faces.TryAdd(face, resolved);
                // Long upright face names are also reachable by their first 31 characters.
                if (face.Length > 31
                    && family.Length < 31
                    && style.Slant == SKFontStyleSlant.Upright)
                {
                    // Example: a 20-character family with a 15-character style name gives a
                    // 36-character face that is also stored under its first 31 characters. The
                    // family.Length < 31 check keeps that prefix longer than the family name
                    // itself.
                    faces.TryAdd(face[..31], resolved);
                }
            }
        }
        return faces;
    }
    /// <summary>Maps bundled web theme families to the fonts that ship with Engine.</summary>
    private static string? BundledThemeFamily(string family) =>
        BundledFamilies.GetValueOrDefault(family);
    private static Dictionary<string, string> CreateInstalledFamilies()
    {
        var families = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in SKFontManager.Default.FontFamilies)
        {
            // TryAdd keeps the first spelling when names differ only in case.
            families.TryAdd(family, family);
        }
        return families;
    }
    internal static string? ResolveOfficeFontFallback(string family, IReadOnlySet<string> installedFamilies) =>
        ResolveOfficeFontFallback(family, installedFamilies.Contains);
    private static string? ResolveOfficeFontFallback(string family, Func<string, bool> isInstalled)
    {
        // Matching is case-insensitive through uppercasing; a null family falls into the default
        // arm and gets no candidates. The candidates are tried in order and the first installed
        // one is returned.
        string[] candidates = family?.ToUpperInvariant() switch
        {
            "COURIER" or "COURIER PS" => ["Courier New", "Liberation Mono", "DejaVu Sans Mono"],
            "APTOS LIGHT" => ["Aptos", "Calibri Light", "Segoe UI Light", "Calibri", "Segoe UI", "Arial", "Carlito", "Liberation Sans", "DejaVu Sans"],
            "APTOS" or "APTOS DISPLAY" => ["Calibri", "Arial", "Carlito", "Liberation Sans", "DejaVu Sans"],
            "APTOS NARROW" => ["Arial Narrow", "Liberation Sans Narrow", "Calibri", "Arial", "Liberation Sans"],
            "APTOS SERIF" => ["Cambria", "Georgia", "Times New Roman", "Liberation Serif", "DejaVu Serif"],
            "APTOS MONO" => ["Consolas", "Courier New", "Liberation Mono", "DejaVu Sans Mono"],
            _ => [],
        };
        foreach (var candidate in candidates)
            if (isInstalled(candidate)) return candidate;
        return null;
    }
    /// <summary>
    /// As a record struct, equality covers all five fields, which makes it the cache key. Width
    /// stays Normal except for keys built from installed faces.
    /// </summary>
    private readonly record struct ResolvedTypeface(string Family, int Weight, SKFontStyleSlant Slant, bool Bundled = false, int Width = (int)SKFontStyleWidth.Normal);
}
