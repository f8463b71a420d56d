/*
 * Writes JSON as canonical UTF-8, removing differences in whitespace, key order, number spelling
 * and string escapes. Encode and EncodeSettings parse strictly through Parse and hand a writer to
 * Canonical. Write walks the tree, WriteObject sorts keys by Unicode scalar value and refuses
 * duplicate names, WriteString escapes minimally and CanonicalNumber normalizes numeric literals.
 * EncodeSettings writes the top-level project object without slides or volatile timestamps.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal static class ProjectSyncGraphObjectCodec
{
    internal const string Version = "graph-object-codec-1";
    internal static readonly IReadOnlyList<string> VolatileSettingsFields = new[] { "createdAt", "modifiedAt" };
    internal static readonly IReadOnlyList<string> RestorableSettingsFields = new[] { "createdAt" };
    /// <summary>
    /// Duplicate names are checked by WriteObject itself, not through these options.
    /// </summary>
    private static readonly JsonDocumentOptions StrictJson = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64
    };
    /// <summary>
    /// 2^53; integral doubles below this magnitude print as plain integers.
    /// </summary>
    private const double MaxSafeInteger = 9_007_199_254_740_992d;

    internal static byte[] Encode(ReadOnlySpan<byte> json)
    {
        using var document = Parse(json);
        return Canonical(output => Write(document.RootElement, output));
    }

    internal static byte[] EncodeSettings(ReadOnlySpan<byte> project)
    {
        using var document = Parse(project);
        // Slides and volatile timestamps are skipped at the top level only, since nested objects
        // go through Write with no skip filter.
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("Project Sync settings must be a JSON object.");
        return Canonical(output => WriteObject(
            document.RootElement,
            output,
            name => name == "slides" || VolatileSettingsFields.Contains(name, StringComparer.Ordinal)));
    }

    /// <summary>
    /// Integer literals that fit a long are reprinted as is ("-0" gives "0"); others go through
    /// double, so "1.0" gives "1", "2.5e3" gives "2500", and "1e300" prints round-trip as "1E+300"
    /// and becomes "1e300".
    /// </summary>
    internal static string CanonicalNumber(string literal)
    {
        if (IsIntegerLiteral(literal) && long.TryParse(literal, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            return integer.ToString(CultureInfo.InvariantCulture);
        var value = double.Parse(literal, NumberStyles.Float, CultureInfo.InvariantCulture);
        // double.Parse yields infinity on overflow, as for 1e400, and that is refused here.
        if (!double.IsFinite(value)) throw new JsonException("Project Sync number is out of double range.");
        if (Math.Floor(value) == value && Math.Abs(value) < MaxSafeInteger)
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString("R", CultureInfo.InvariantCulture).Replace("E+", "e", StringComparison.Ordinal).Replace('E', 'e');
    }

    /// <summary>
    /// InvalidOperationException from the writer is rethrown as JsonException, so callers handle
    /// one exception type.
    /// </summary>
    private static byte[] Canonical(Action<StringBuilder> write)
    {
        var output = new StringBuilder();
        try { write(output); }
        catch (InvalidOperationException ex) { throw new JsonException("Invalid Project Sync JSON string.", ex); }
        return Encoding.UTF8.GetBytes(output.ToString());
    }

    private static JsonDocument Parse(ReadOnlySpan<byte> json)
    {
        // A leading UTF-8 byte order mark is refused rather than skipped.
        if (json.StartsWith(new byte[] { 0xef, 0xbb, 0xbf })) throw new JsonException("Project Sync object BOM is forbidden.");
        return JsonDocument.Parse(json.ToArray(), StrictJson);
    }

    private static void Write(JsonElement element, StringBuilder output)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteObject(element, output);
                return;
            case JsonValueKind.Array:
                output.Append('[');
                var first = true;
                foreach (var item in element.EnumerateArray())
                {
                    if (!first) output.Append(',');
                    Write(item, output);
                    first = false;
                }
                output.Append(']');
                return;
            case JsonValueKind.String:
                WriteString(element.GetString()!, output);
                return;
            case JsonValueKind.Number:
                // The raw literal is passed so CanonicalNumber sees exactly what was written.
                output.Append(CanonicalNumber(element.GetRawText()));
                return;
            case JsonValueKind.True:
                output.Append("true");
                return;
            case JsonValueKind.False:
                output.Append("false");
                return;
            case JsonValueKind.Null:
                output.Append("null");
                return;
            default:
                throw new JsonException("Invalid Project Sync JSON value.");
        }
    }

    private static void WriteObject(
        JsonElement element,
        StringBuilder output,
        Func<string, bool>? skip = null) {
        // Duplicates are checked before skip applies, so a repeated slides or createdAt key still
        // fails.
        var properties = element.EnumerateObject().ToArray();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in properties)
            if (!names.Add(property.Name)) throw new JsonException("Duplicate Project Sync JSON property.");
        output.Append('{');
        var first = true;
        foreach (var property in properties
                     .OrderBy(static item => item.Name, UnicodeScalarComparer.Instance))
        {
            if (skip?.Invoke(property.Name) == true) continue;
            if (!first) output.Append(',');
            WriteString(property.Name, output);
            output.Append(':');
            Write(property.Value, output);
            first = false;
        }
        output.Append('}');
    }

    private static void WriteString(string value, StringBuilder output)
    {
        output.Append('"');
        for (var index = 0; index < value.Length; index++) {
            var character = value[index];
            // Only a high surrogate followed by a low one is accepted, and the pair is copied
            // unescaped.
            if (char.IsSurrogate(character)) {
                if (!char.IsHighSurrogate(character) || index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                    throw new JsonException("Invalid Project Sync Unicode scalar.");
                output.Append(character).Append(value[++index]);
                continue;
            }
            output.Append(character switch {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ when character < 0x20 => $"\\u{(int)character:x4}",
                _ => character.ToString()
            });
        }
        output.Append('"');
    }

    /// <summary>
    /// "0" and "-12" pass; "-", "007", "1.0" and "1e3" fail.
    /// </summary>
    private static bool IsIntegerLiteral(string literal)
    {
        var digits = literal.AsSpan(literal.StartsWith('-') ? 1 : 0);
        if (digits.IsEmpty || (digits.Length > 1 && digits[0] == '0')) return false;
        foreach (var character in digits) if (character is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// Orders by code point rather than UTF-16 unit: U+FFFD sorts before U+1F600, though ordinal
    /// order would put the emoji's high surrogate 0xD83D first. A proper prefix sorts first, since
    /// an exhausted side compares false against true.
    /// </summary>
    private sealed class UnicodeScalarComparer : IComparer<string>
    {
        internal static readonly UnicodeScalarComparer Instance = new();
        public int Compare(string? left, string? right) {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            var leftEnumerator = left.EnumerateRunes().GetEnumerator();
            var rightEnumerator = right.EnumerateRunes().GetEnumerator();
            while (true) {
                var hasLeft = leftEnumerator.MoveNext();
                var hasRight = rightEnumerator.MoveNext();
                if (!hasLeft || !hasRight) return hasLeft.CompareTo(hasRight);
                var difference = leftEnumerator.Current.Value.CompareTo(rightEnumerator.Current.Value);
                if (difference != 0) return difference;
            }
        }
    }
}
