/*
 * Turns a selected range of a text element into a versioned JSON clipboard payload or an HTML
 * fragment, and reads such payloads back. CaptureSelection resolves each run's formatting against
 * the element's defaults, and CaptureParagraphLists can add list types and levels for each
 * paragraph. The flags set the version: 1 for legacy, 2 for plain runs, 3 with list types, 4 with
 * list levels. Each payload passes Validate before it is written and after it is parsed, and each
 * reader rejects versions it does not accept.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>Reads and writes the atomic CallaVia rich-text clipboard representation.</summary>
internal static class RichTextClipboardCodec
{
    /// <summary>
    /// This limit covers the text of all runs combined, not each run on its own.
    /// </summary>
    internal const int MaximumTextLength = 1_000_000;
    /// <summary>
    /// String paths compare this against the UTF-16 length, and byte paths compare it against the
    /// UTF-8 byte count.
    /// </summary>
    internal const int MaximumPayloadLength = 8 * 1024 * 1024;
    private const int MaximumRuns = 10_000;
    /// <summary>
    /// No byte order mark is written, and invalid bytes throw DecoderFallbackException instead of
    /// being replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Unknown JSON members are rejected, and null list arrays are left out of the written JSON.
    /// </summary>
    private static readonly RichTextClipboardJsonContext JsonContext = new(new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    });
    public static string SerializeSelection(
        TextProperties properties, int start, int length, bool legacy = false,
        bool includeParagraphs = false, bool includeLevels = false)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // Version 1 has no paragraph data, and levels cannot exist without the list types they
        // belong to.
        if (legacy && includeParagraphs) throw new ArgumentException("Legacy clipboard cannot contain paragraph metadata.");
        if (includeLevels && !includeParagraphs)
            throw new ArgumentException("List levels require paragraph metadata.");
        var runs = CaptureSelection(properties, start, length);
        if (legacy)
            for (var index = 0; index < runs.Length; index++) runs[index] = runs[index] with { LetterSpacing = null };
        // When paragraphs are not requested, the default tuple holds two nulls, so the payload
        // carries no list arrays.
        var paragraphs = includeParagraphs ? CaptureParagraphLists(properties, start, length) : default((int[]?, int[]?));
        var payload = new RichTextClipboardPayload(
            includeLevels ? 4 : includeParagraphs ? 3 : legacy ? 1 : 2,
            runs, paragraphs.Item1, includeLevels ? paragraphs.Item2 : null);
        // Output is validated with the same rules as input, so an out-of-range selection fails
        // here and does not produce a payload that readers would refuse.
        Validate(payload);
        var serialized = JsonSerializer.Serialize(payload, JsonContext.RichTextClipboardPayload);
        if (serialized.Length > MaximumPayloadLength)
            throw new InvalidDataException("Rich text clipboard payload is too large.");
        return serialized;
    }

    public static byte[] SerializeSelectionBytes(
        TextProperties properties, int start, int length, bool legacy = false,
        bool includeParagraphs = false, bool includeLevels = false)
    {
        var json = SerializeSelection(
            properties, start, length, legacy, includeParagraphs, includeLevels);
        // This check repeats the size check in bytes, because non-ASCII text can take up to three
        // UTF-8 bytes per character and may pass the character check while exceeding the limit in
        // bytes.
        if (Utf8.GetByteCount(json) > MaximumPayloadLength)
            throw new InvalidDataException("Rich text clipboard payload is too large.");
        return Utf8.GetBytes(json);
    }

    /// <summary>Reads only the CallaVia MIME payload without expanding arbitrary UTF-16 text or trimming real data.</summary>
    public static IReadOnlyList<TextRun> DeserializeBytes(ReadOnlySpan<byte> bytes) =>
        DeserializeFragmentBytes(bytes, allowParagraphs: false, allowLevels: true).Runs;
    /// <summary>Reads the payload used by the native text control's MIME field.</summary>
    internal static RichTextClipboardPayload DeserializeFragmentBytes(
        ReadOnlySpan<byte> bytes, bool allowParagraphs = true, bool allowLevels = true)
    {
        if (bytes.Length > MaximumPayloadLength)
            throw new InvalidDataException("Rich text clipboard payload is too large.");
        while (!bytes.IsEmpty && bytes[^1] == 0) bytes = bytes[..^1];
        try
        {
            return DeserializePayload(Utf8.GetString(bytes), allowParagraphs, allowLevels);
        }
        catch (DecoderFallbackException ex)
        {
            // Malformed UTF-8 is reported with the same exception type as other bad payloads.
            throw new InvalidDataException("Invalid rich text clipboard encoding.", ex);
        }
    }
    public static string SerializeHtmlSelection(TextProperties properties, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var runs = CaptureSelection(properties, start, length);
        // The runs are validated as a version 2 payload even though no JSON is written, which
        // applies the same text and formatting limits to HTML output.
        Validate(new(2, runs));
        var paragraphs = CaptureParagraphLists(properties, start, length);
        return RichTextHtmlWriter.WriteFragment(
            runs, properties, paragraphs.Item1, MaximumPayloadLength, paragraphs.Item2);
    }
    private static (int[], int[]) CaptureParagraphLists(TextProperties properties, int start, int length)
    {
        // The checked addition turns an int overflow of start plus length into an exception
        // instead of a wrapped range.
        var range = properties.NormalizeTextRange(start, checked(start + length));
        var selected = TextProperties.EnumerateParagraphs(
            properties.Text.Substring(range.Item1, range.Item2)).ToArray();
        var types = new int[selected.Length];
        var levels = new int[selected.Length];
        var lists = properties.CaptureParagraphLists();
        using var paragraphs = TextProperties.EnumerateParagraphs(properties.Text).GetEnumerator();
        // The index stays at -1 until a whole-text paragraph is passed. Each loop then advances it
        // to the last paragraph that starts at or before the selected paragraph's absolute start,
        // which is the paragraph containing it.
        var index = -1;
        var hasParagraph = paragraphs.MoveNext();
        var minimumLevel = 8;
        for (var localIndex = 0; localIndex < selected.Length; localIndex++)
        {
            var absoluteStart = range.Item1 + selected[localIndex].Item1;
            while (hasParagraph && paragraphs.Current.Item1 <= absoluteStart)
            {
                index++;
                hasParagraph = paragraphs.MoveNext();
            }
            // When there is no per-paragraph list entry for this index, the element-wide list type
            // is used.
            types[localIndex] = lists.Item2 is not null && index < lists.Item2.Count ? lists.Item2[index] : lists.Item1;
            var level = lists.Item3 is not null && index < lists.Item3.Count ? lists.Item3[index] : default;
            minimumLevel = Math.Min(minimumLevel, level);
            // Levels are stored relative to the smallest level seen so far, counting the current
            // one, so a selection starting at levels 2 and 3 gives 0 and 1. Non-list paragraphs
            // store 0 but still take part in the minimum.
            levels[localIndex] = types[localIndex] == 0 ? default : level - minimumLevel;
        }
        return (types, levels);
    }

    /// <summary>
    /// Each run's unset formatting is filled from the element's own settings, so every copied run
    /// carries explicit values. Colours become #RRGGBBAA; for example, R 255, G 0, B 16 and A 255
    /// give #FF0010FF.
    /// </summary>
    internal static TextRun[] CaptureSelection(TextProperties properties, int start, int length) =>
        properties.GetRunsRange(start, length).Select(run => run with
        {
            FontFamily = run.FontFamily ?? properties.FontFamily,
            FontSize = run.FontSize ?? properties.FontSize,
            FontWeight = run.ResolveWeight(properties.FontWeight),
            ItalicOverride = run.ResolveItalic(properties.IsItalic),
            FontSlant = run.ResolveSlant(properties.FontSlant),
            UnderlineOverride = run.ResolveUnderline(properties.IsUnderline),
            Strikethrough = run.ResolveStrikethrough(properties.IsStrikethrough),
            ColorHex = run.ColorHex ?? $"#{properties.ColorR:X2}{properties.ColorG:X2}{properties.ColorB:X2}{properties.ColorA:X2}",
            KerningMinimumSize = run.KerningMinimumSize ?? properties.KerningMinimumSize,
            LetterSpacing = run.LetterSpacing ?? properties.LetterSpacing
        }).ToArray();

    /// <summary>
    /// String input accepts only versions 1 and 2, because both paragraph data and levels are
    /// refused.
    /// </summary>
    public static IReadOnlyList<TextRun> Deserialize(string json) =>
        DeserializePayload(json, allowParagraphs: false).Runs;

    private static RichTextClipboardPayload DeserializePayload(
        string json, bool allowParagraphs, bool allowLevels = false)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (json.Length > MaximumPayloadLength)
            throw new InvalidDataException("Rich text clipboard payload is too large.");
        RichTextClipboardPayload? payload;
        try { payload = JsonSerializer.Deserialize<RichTextClipboardPayload>(json, JsonContext.RichTextClipboardPayload); }
        catch (JsonException ex) { throw new InvalidDataException("Invalid rich text clipboard JSON.", ex); }
        // Validate also throws when deserialization returned null, which is why the null-forgiving
        // uses below cannot fail.
        Validate(payload);
        if (!allowParagraphs && payload!.Version >= 3)
            throw new InvalidDataException("Paragraph metadata requires the version 3 clipboard format.");
        if (!allowLevels && payload!.Version == 4)
            throw new InvalidDataException("Nested lists require the version 4 clipboard format.");
        return payload!;
    }

    private static void Validate(RichTextClipboardPayload? payload)
    {
        // Version, non-null runs and the run count are checked before any run is read.
        if (payload is not { Version: >= 1 and <= 4, Runs: { } allRuns } || allRuns.Length > MaximumRuns)
            throw new InvalidDataException("Unsupported rich text clipboard structure.");
        var textLength = 0;
        foreach (var run in allRuns)
        {
            // The sum is compared by subtraction, so a running total near the limit cannot
            // overflow.
            if (run is not { Text: not null } ||
                run.Text.Length > MaximumTextLength - textLength)
                throw new InvalidDataException("Invalid rich text clipboard text.");
            textLength += run.Text.Length;
            // Each optional value is checked only when present. Weight must be 100 to 900, size
            // and kerning minimum finite with size above zero and kerning zero or more, letter
            // spacing from -100 to 500, and a family 1 to 256 characters with no control
            // characters.
            if ((run.FontWeight is { } weight && weight is < 100 or > 900) ||
                run.FontSlant is { } slant && !Enum.IsDefined(slant) ||
                run.FontSize is { } size && (!float.IsFinite(size) || size <= 0) ||
                !float.IsFinite(run.BaselineShift) ||
                run.KerningMinimumSize is { } kerningMinimum && !(float.IsFinite(kerningMinimum) && kerningMinimum >= 0) ||
                run.LetterSpacing is { } letterSpacing && (!float.IsFinite(letterSpacing) ||
                    letterSpacing is < -100f or > 500f) ||
                run.FontFamily is { } family && (family.Length == 0 || family.Length > 256 || family.Any(char.IsControl)) ||
                run.ColorHex is { } color && !IsColor(color))
                throw new InvalidDataException("Invalid rich text clipboard formatting.");
        }
        if (payload.Version >= 3)
        {
            // There must be one list type, from 0 to 2, for each paragraph of the joined run text.
            // The textLength + 1 bound rejects oversized arrays before paragraphs are counted.
            if (payload.ParagraphListTypes is not { } lists || lists.Length > textLength + 1 ||
                lists.Any(type => type is < 0 or > 2) ||
                TextProperties.EnumerateParagraphs(string.Concat(allRuns.Select(run => run.Text))).Count() != lists.Length)
                throw new InvalidDataException("Invalid rich text clipboard paragraphs.");
        }
        else if (payload.ParagraphListTypes is not null) throw new InvalidDataException("Unexpected legacy clipboard paragraphs.");
        if (payload.Version == 4)
        {
            // The version 3 branch has already confirmed that list types exist, so the
            // null-forgiving access is safe here.
            if (payload.ParagraphListLevels is not { } levels || !TextProperties.AreValidListLevels(
                    payload.ParagraphListTypes!.Length, 0, payload.ParagraphListTypes, levels))
            {
                throw new InvalidDataException("Invalid rich text clipboard list hierarchy.");
            }
        }
        else if (payload.ParagraphListLevels is not null)
            throw new InvalidDataException("Unexpected legacy clipboard list hierarchy.");
    }
    /// <summary>
    /// Accepts # followed by six or eight hex digits in either case.
    /// </summary>
    private static bool IsColor(string color) => color.Length is 7 or 9 && color[0] == '#' && color[1..].All(Uri.IsHexDigit);
}

/// <summary>
/// Both list arrays default to null, so versions 1 and 2 are built with two arguments and serialize
/// without these fields.
/// </summary>
internal sealed record RichTextClipboardPayload(
    int Version, TextRun[] Runs, int[]? ParagraphListTypes = null, int[]? ParagraphListLevels = null);
