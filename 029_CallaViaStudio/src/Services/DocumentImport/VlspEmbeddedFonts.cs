/*
 * Reads, checks and writes the embedded-font descriptors that element properties keep under an
 * "embeddedFonts" object keyed f0, f1, and so on, and copies the referenced font files into an
 * export's resource set. Read turns JSON into TextFontResource records, ValidateDescriptor applies
 * the field rules shared with export, and ToProperties writes the same f-index layout back.
 * ExportContext holds state across calls: a path-to-key cache and a running byte total. One
 * instance should serve every element of an export, so that repeated fonts are stored once and the
 * total limit covers the whole export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using SG = System.Security.Cryptography;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class VlspEmbeddedFonts
{
    internal const int MaxDescriptors = 64;
    internal const long MaxFontBytes = 32L * 1024 * 1024;
    internal const long MaxTotalFontBytes = 128L * 1024 * 1024;

    internal static IReadOnlyList<CallaVia.Studio.Domain.Elements.TextFontResource> Read(
        JsonElement properties)
    {
        // Duplicate "embeddedFonts" names are rejected up front, so the lookup below can never
        // pick one of several conflicting values.
        if (properties.EnumerateObject().Count(property => property.Name == "embeddedFonts") > 1)
            throw new InvalidDataException("Повторное поле embeddedFonts.");
        if (!properties.TryGetProperty("embeddedFonts", out var value))
            return Array.Empty<CallaVia.Studio.Domain.Elements.TextFontResource>();
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("embeddedFonts должен быть объектом.");

        var result = new List<CallaVia.Studio.Domain.Elements.TextFontResource>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Each entry is counted as it is seen, so the 65th entry throws. Duplicate keys and
            // non-object values are rejected in the same pass.
            if (seen.Count >= MaxDescriptors || !seen.Add(property.Name) ||
                property.Value.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Некорректный или слишком большой список вложенных шрифтов.");
        }

        // With n distinct keys, only f0 through f(n-1) are allowed. For example {f0, f2} gives the
        // expected set {f0, f1}, so f2 fails.
        var exactKeys = Enumerable.Range(0, seen.Count).Select(index => $"f{index}").ToHashSet(StringComparer.Ordinal);
        if (value.EnumerateObject().Any(property => !exactKeys.Contains(property.Name)))
            throw new InvalidDataException("Нарушена последовательность описаний вложенных шрифтов f0/f1.");
        // Descriptors are read in index order, so the result follows the f-number rather than the
        // JSON order.
        for (var index = 0; index < seen.Count; index++)
        {
            if (!value.TryGetProperty($"f{index}", out var entry))
                throw new InvalidDataException("Нарушена последовательность описаний вложенных шрифтов f0/f1.");
            var entryKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var propertyName in entry.EnumerateObject())
            {
                if (!entryKeys.Add(propertyName.Name))
                    throw new InvalidDataException("Повторное поле описания шрифта.");
            }

            // Weight must be a whole number from 100 to 900. For example, 400.0 becomes 400, while
            // 450.5 and 1000 are rejected. Italic must be a JSON boolean, not a string.
            if (!entry.TryGetProperty("family", out var family) ||
                family.ValueKind != JsonValueKind.String ||
                !entry.TryGetProperty("weight", out var weightValue) ||
                weightValue.ValueKind != JsonValueKind.Number ||
                !weightValue.TryGetDouble(out var weightFraction) ||
                !double.IsFinite(weightFraction) || weightFraction is < 100 or > 900 ||
                Math.Truncate(weightFraction) != weightFraction ||
                !entry.TryGetProperty("italic", out var italic) ||
                italic.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !entry.TryGetProperty("path", out var path) ||
                path.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Неполное описание вложенного шрифта.");
            var font = new CallaVia.Studio.Domain.Elements.TextFontResource(
                family.GetString(), (int)weightFraction, italic.GetBoolean(), path.GetString());
            // Adds the family, weight and path-extension checks that export applies as well.
            ValidateDescriptor(font);
            result.Add(font);
        }

        return result;
    }

    internal static void ValidateDescriptor(CallaVia.Studio.Domain.Elements.TextFontResource font)
    {
        // Family must be non-blank, at most 256 characters and free of control characters. The
        // path's extension must be .ttf or .otf.
        if (string.IsNullOrWhiteSpace(font.Family) || font.Family.Length > 256 ||
            font.Family.Any(char.IsControl) || font.Weight is < 100 or > 900 ||
            string.IsNullOrWhiteSpace(font.Path) || !IsFontPath(font.Path))
            throw new InvalidDataException("Некорректное описание вложенного шрифта.");
    }

    internal static bool IsFontPath(string path)
    {
        // The extension is lower-cased, so "Font.TTF" passes. A path with no extension yields ""
        // and fails.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".ttf" or ".otf";
    }

    internal static void ValidateArchivePath(string path)
    {
        // Requires a relative entry under resources/ with forward slashes only and no colon. Every
        // segment must be a real name: "resources/a//b.ttf" and "resources/../x.ttf" are rejected.
        if (!path.StartsWith("resources/", StringComparison.Ordinal) ||
            path.Contains('\\') || path.Contains(':') || path.Any(char.IsControl) ||
            path.Split('/').Any(segment => segment is "" or "." or "..") ||
            !IsFontPath(path))
            throw new InvalidDataException(
                "Вложенный шрифт должен ссылаться на безопасную запись resources/ архива.");
    }

    internal static Dictionary<string, object?> ToProperties(
        IEnumerable<CallaVia.Studio.Domain.Elements.TextFontResource> fonts)
    {
        var result = new Dictionary<string, object?>();
        // Keys come from the running count, giving f0, f1 and so on in input order. This is the
        // sequence Read demands, so up to 64 fonts round-trip.
        foreach (var font in fonts)
            result[$"f{result.Count}"] = new Dictionary<string, object?>
            {
                ["family"] = font.Family, ["weight"] = font.Weight,
                ["italic"] = font.Italic, ["path"] = font.Path
            };
        return result;
    }

    /// <summary>
    /// Bytes of newly seen fonts are added to the caller's resources dictionary under content-hash
    /// keys.
    /// </summary>
    internal sealed class ExportContext(
        Dictionary<string, byte[]> resources,
        CancellationToken ct)
    {
        /// <summary>
        /// On Windows, paths that differ only in case share one cache entry.
        /// </summary>
        private readonly Dictionary<string, string> _keysByPath =
            new(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        /// <summary>
        /// Counts only the bytes actually added to resources, so deduplicated fonts do not count
        /// twice.
        /// </summary>
        private long _totalBytes;

        internal Dictionary<string, object?> Map(
            CallaVia.Studio.Domain.Elements.TextProperties text, string projectBasePath)
        {
            if (text.EmbeddedFonts.Count > MaxDescriptors)
                throw new InvalidDataException("Слишком много вложенных шрифтов элемента.");
            var mapped = new List<CallaVia.Studio.Domain.Elements.TextFontResource>();
            foreach (var font in text.EmbeddedFonts)
            {
                ct.ThrowIfCancellationRequested();
                ValidateDescriptor(font);
                // The element's own ResourceBasePath wins over the project's. With neither, a
                // relative font path stays relative and the rooted check below throws.
                var baseDir = !string.IsNullOrWhiteSpace(text.ResourceBasePath)
                    ? text.ResourceBasePath : projectBasePath ?? string.Empty;
                var source = Path.IsPathRooted(font.Path)
                    ? font.Path : Path.Combine(baseDir, font.Path);
                if (!Path.IsPathRooted(source))
                    throw new InvalidDataException("Не задан базовый путь вложенного шрифта.");
                // Normalising means "fonts/../a.ttf" and "a.ttf" resolve to the same cache entry.
                source = Path.GetFullPath(source);
                if (!_keysByPath.TryGetValue(source, out var key))
                {
                    if (!File.Exists(source))
                        throw new InvalidDataException($"Вложенный шрифт «{font.Family}» отсутствует.");
                    using var file = File.OpenRead(source);
                    // Empty or oversized files are rejected before any bytes are read.
                    if (file.Length <= 0 || file.Length > MaxFontBytes)
                        throw new InvalidDataException("Размер вложенного шрифта превышает допустимый лимит.");
                    // The read is capped at the same limit in case the file grows after its length
                    // was checked.
                    using var stream = new VlspBridgeImporter.LimitedStream(file, MaxFontBytes, "embedded font");
                    using var memory = new MemoryStream();
                    var buffer = new byte[80 * 1024];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        memory.Write(buffer, 0, read);
                    }
                    var bytes = memory.ToArray();
                    if (bytes.Length == 0) throw new InvalidDataException("Вложенный шрифт пуст.");
                    // The key has the form "embedded-font/" plus 64 lowercase hex characters plus
                    // the source extension. Identical bytes from different paths therefore produce
                    // the same key.
                    key = "embedded-font/" +
                          Convert.ToHexString(SG.SHA256.HashData(bytes)).ToLowerInvariant() +
                          Path.GetExtension(source).ToLowerInvariant();
                    // TryAdd returns false when identical content is already stored, so the total
                    // grows only for new content.
                    if (resources.TryAdd(key, bytes))
                    {
                        _totalBytes += bytes.Length;
                        if (_totalBytes > MaxTotalFontBytes)
                            throw new InvalidDataException("Суммарный размер вложенных шрифтов превышает лимит.");
                    }
                    // The path is cached only after every check has passed, so a failed font is
                    // read again on its next reference.
                    _keysByPath.Add(source, key);
                }
                // The exported descriptor points at the resource key instead of the local file
                // path.
                mapped.Add(font with { Path = key });
            }
            return ToProperties(mapped);
        }
    }
}
