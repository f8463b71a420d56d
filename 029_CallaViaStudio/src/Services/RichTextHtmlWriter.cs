/*
 * Turns a text model's runs into an HTML fragment for Qt rich text and throws InvalidDataException
 * once the output passes maximumLength. WriteDocument and WriteFragment both go through
 * WriteParagraphs. When list types or explicit paragraph formats exist, it walks the paragraphs in
 * order, nests ul/ol and li tags, wraps each paragraph in p or div with paragraph CSS, and cuts
 * the runs to each paragraph's bounds. Each cut, or the whole run list when there is no paragraph
 * structure, goes through Write, which emits one styled span per run and turns line breaks into
 * br.
 */
using System.Globalization;
using System.Net;
using System.Text;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>Serializes rich text spans into a strict subset of Qt rich-text HTML.</summary>
internal static class RichTextHtmlWriter
{
    /// <summary>
    /// Serializes the whole text using the list types and levels captured from the document itself.
    /// </summary>
    public static string WriteDocument(
        TextProperties properties,
        bool relativeMetrics = false,
        int maximumLength = int.MaxValue,
        bool useDivParagraphs = false)
    {
        ArgumentNullException.ThrowIfNull(properties);
        return WriteParagraphs(properties.Text, properties.GetRunsRange(0, properties.Text.Length), properties,
            null, null, relativeMetrics, maximumLength, useDivParagraphs);
    }

    /// <summary>Serializes a run projection with one list type and level per paragraph.</summary>
    internal static string WriteFragment(
        IReadOnlyList<TextRun> runs,
        TextProperties defaults,
        IReadOnlyList<int> paragraphTypes,
        int maximumLength,
        IReadOnlyList<int>? paragraphLevels = null) =>
        WriteParagraphs(string.Concat(runs.Select(run => run.Text)), runs, defaults,
            paragraphTypes, paragraphLevels, false, maximumLength);

    /// <summary>
    /// When paragraphTypes is null, the list layout comes from properties; maximumLength must be at
    /// least 1.
    /// </summary>
    private static string WriteParagraphs(string text, IReadOnlyList<TextRun> runs,
        TextProperties properties, IReadOnlyList<int>? paragraphTypes,
        IReadOnlyList<int>? paragraphLevels, bool relativeMetrics, int maximumLength,
        bool useDivParagraphs = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);
        var listState = properties.CaptureParagraphLists();
        if (paragraphTypes is null)
        {
            paragraphTypes = listState.Types;
            paragraphLevels = listState.Levels;
        }
        // Paragraph markup is needed only if some paragraph is a list item or explicit paragraph
        // formats exist; otherwise the flat span path at the end is taken.
        if ((paragraphTypes is not null
                ? paragraphTypes.Any(type => type != 0)
                : listState.Type != 0) ||
            properties.Paragraphs is { Count: > 0 })
        {
            // Levels are checked against the real paragraph count before any output, so a
            // malformed hierarchy fails before half-built lists are written.
            var paragraphCount = TextProperties.EnumerateParagraphs(text).Count();
            if (!TextProperties.AreValidListLevels(
                    paragraphCount, listState.Type, paragraphTypes, paragraphLevels))
                throw new InvalidDataException("Unsupported rich text list hierarchy.");
            var html = new StringBuilder(); var spans = new List<TextRun>();
            // openLevel is the depth of the innermost open list, with -1 meaning none; runIndex
            // and runStart carry over between paragraphs, so the runs are scanned forward once.
            var runIndex = 0; var runStart = 0; var openLevel = -1;
            // Records the raw type opened at each depth, which decides whether that depth closes
            // with ul or ol.
            Span<int> openTypes = stackalloc int[9];
            // Formats are looked up by exact start offset; ToDictionary throws if two paragraphs
            // share a start.
            var paragraphs = properties.Paragraphs?
                .ToDictionary(paragraph => paragraph.Start);
            var paragraphTag = useDivParagraphs ? "div" : "p";
            foreach (var (paragraphStart, paragraphLength, rawListType, listLevel, _) in
                     TextProperties.EnumerateListParagraphs(text, listState.Type,
                         paragraphTypes, paragraphLevels))
            {
                if (rawListType is < 0 or > 2)
                    throw new InvalidDataException("Unsupported rich text list type.");
                // Closes every list deeper than this paragraph's level, or every open list for a
                // non-list paragraph; each close first ends the li that holds the nested list.
                var listType = (TextParagraph.ListType)rawListType; while (openLevel > (listType ==
                    TextParagraph.ListType.None ? -1 : listLevel)) {
                    html.Append("</li>").Append(openTypes[openLevel] == 1 ? "</ul>" : "</ol>");
                    openLevel--;
                }
                if (listType != TextParagraph.ListType.None) {
                    // At the same depth, the previous item's li ends here; if the list type
                    // changes, the old list is closed as well, so a fresh list of the new kind
                    // opens just below.
                    if (openLevel == listLevel) {
                        html.Append("</li>");
                        if (openTypes[openLevel] != rawListType) {
                            html.Append(openTypes[openLevel] == 1 ? "</ul>" : "</ol>");
                            openLevel--;
                        }
                    }
                    // Opens one new depth per paragraph; the li that follows stays open until a
                    // later paragraph or the final loop closes it.
                    if (openLevel < listLevel) {
                        html.Append(listType == TextParagraph.ListType.Bullet ? "<ul>" : "<ol>");
                        openLevel++; openTypes[openLevel] = rawListType;
                    }
                }
                if (listType != TextParagraph.ListType.None) html.Append("<li>");
                html.Append('<').Append(paragraphTag);
                // CSS is written only for a format that starts exactly here; AppendPixels drops
                // zero values and writes floats in round-trip invariant form, so 1.5 becomes 1.5px
                // under any culture.
                if (paragraphs?.TryGetValue(paragraphStart, out var paragraph) == true)
                {
                    var style = new StringBuilder();
                    void AppendPixels(string name, float value)
                    {
                        if (value != 0f) style.Append(name).Append(':')
                            .Append(value.ToString("R", CultureInfo.InvariantCulture)).Append("px;");
                    }

                    if (paragraph.Alignment >= 0) style.Append("text-align:")
                        .Append(paragraph.Alignment switch { 1 => "center", 2 => "right",
                            3 => "justify", _ => "left" }).Append(';');
                    AppendPixels("margin-left", paragraph.LeftMargin);
                    AppendPixels("margin-right", paragraph.RightMargin);
                    AppendPixels("text-indent", paragraph.Indent);
                    AppendPixels("margin-top", paragraph.SpaceBefore);
                    AppendPixels("margin-bottom", paragraph.SpaceAfter);
                    // Paragraph line height is used only when the document has no positive
                    // LineHeightFactor; a positive pixel height beats the multiplier, and a
                    // multiplier of 1 is skipped, so 1.2 becomes unitless line-height:1.2.
                    if (properties.LineHeightFactor <= 0f && paragraph.LineHeight > 0f)
                    {
                        AppendPixels("line-height", paragraph.LineHeight);
                    }
                    else if (properties.LineHeightFactor <= 0f &&
                             paragraph.LineMultiplier != 1f)
                    {
                        style.Append("line-height:")
                            .Append(paragraph.LineMultiplier.ToString("R", CultureInfo.InvariantCulture))
                            .Append(';');
                    }
                    if (style.Length > 0)
                        html.Append(" style=\"").Append(style).Append('"');
                }
                html.Append('>');
                if (html.Length > maximumLength) throw new InvalidDataException("Rich text HTML is too large.");
                // Collects the parts of runs overlapping the paragraph's range; checked arithmetic
                // throws rather than wrapping offsets.
                spans.Clear(); var paragraphEnd = checked(paragraphStart + paragraphLength);
                while (runIndex < runs.Count)
                {
                    var run = runs[runIndex]; var nextStart = checked(runStart + run.Text.Length);
                    if (nextStart <= paragraphStart) { runStart = nextStart; runIndex++; continue; }
                    if (runStart >= paragraphEnd) break;
                    var sourceStart = Math.Max(paragraphStart - runStart, 0);
                    var sourceEnd = Math.Min(paragraphEnd - runStart, run.Text.Length);
                    if (sourceEnd > sourceStart) spans.Add(run with { Text = run.Text[sourceStart..sourceEnd] });
                    // A run reaching past the paragraph end is not advanced, so its remainder
                    // feeds the next paragraph: one run of five characters with paragraphs at 0–2
                    // and 3–5 gives slices 0–2 and then 3–5.
                    if (nextStart > paragraphEnd) break; runStart = nextStart; runIndex++;
                }
                if (spans.Count > 0)
                {
                    // Write needs a positive budget, so a full buffer is reported here, and the
                    // remaining budget keeps the spans within the overall cap.
                    if (html.Length >= maximumLength) throw new InvalidDataException(
                        "Rich text HTML is too large.");
                    html.Append(Write(spans, properties, relativeMetrics,
                        maximumLength - html.Length));
                }
                html.Append("</").Append(paragraphTag).Append('>');
                if (html.Length > maximumLength) throw new InvalidDataException("Rich text HTML is too large.");
            }
            // Closes every list still open after the last paragraph, innermost first.
            while (openLevel >= 0)
            {
                html.Append("</li>").Append(openTypes[openLevel] == 1 ? "</ul>" : "</ol>");
                openLevel--;
            }
            if (html.Length > maximumLength) throw new InvalidDataException("Rich text HTML is too large.");
            return html.ToString();
        }

        return Write(runs, properties, relativeMetrics, maximumLength);
    }

    /// <summary>Serializes spans while preserving their source paragraph and emoji text exactly.</summary>
    public static string Write(
        IEnumerable<TextRun> runs,
        TextProperties defaults,
        bool relativeMetrics = false,
        int maximumLength = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(defaults);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);
        var html = new StringBuilder();
        // True when the previous nonempty run ended in a carriage return; a following run that
        // starts with a line feed then drops it, so a CRLF split across runs yields one br.
        var continuesParagraph = false;
        foreach (var run in runs)
        {
            // Run values override the defaults field by field; the family is escaped for a
            // single-quoted CSS string.
            var family = EscapeFamily(run.FontFamily ?? defaults.FontFamily);
            var hasUnderline = run.ResolveUnderline(defaults.IsUnderline);
            var strikethrough = run.ResolveStrikethrough(defaults.IsStrikethrough);
            var decoration = (hasUnderline, strikethrough) switch
            {
                (true, true) => "underline line-through",
                (true, false) => "underline",
                (false, true) => "line-through",
                _ => "none",
            };
            var slant = run.ResolveSlant(defaults.FontSlant) switch
            {
                TextFontSlant.Italic => "italic",
                TextFontSlant.Oblique => "oblique",
                _ => "normal",
            };
            var fontSize = run.FontSize ?? defaults.FontSize;
            var letterSpacing = run.LetterSpacing ?? defaults.LetterSpacing;
            var metricUnit = relativeMetrics ? "em" : "px";
            // With relative metrics, font size is measured against the default size and letter
            // spacing against the run's own size, both in em: default 20, run 30 and spacing 3
            // give 1.5em and 0.1em.
            var fontSizeValue = (relativeMetrics ? fontSize / defaults.FontSize : fontSize)
                .ToString("R", CultureInfo.InvariantCulture);
            var letterSpacingValue = (relativeMetrics ? letterSpacing / fontSize : letterSpacing)
                .ToString("R", CultureInfo.InvariantCulture);
            var color = ResolveColor(run.ColorHex, defaults);
            var style = $"white-space:pre-wrap;font-family:'{family}';font-size:{fontSizeValue}{metricUnit};" +
                        $"font-weight:{run.ResolveWeight(defaults.FontWeight)};font-style:{slant};" +
                        $"text-decoration:{decoration};color:{color};letter-spacing:{letterSpacingValue}{metricUnit}";
            if (run.BaselineShift != 0f)
                style += ";vertical-align:" +
                    run.BaselineShift.ToString("R", CultureInfo.InvariantCulture) + "em";
            // The whole style is HTML-encoded, so quotes and ampersands from the family name
            // cannot end the attribute.
            html.Append("<span style=\"").Append(WebUtility.HtmlEncode(style)).Append("\">");
            // Preserve one CRLF between runs for consistency with Qt newline encoding.
            var text = continuesParagraph && run.Text.StartsWith('\n') ? run.Text[1..] : run.Text;
            var firstParagraphSegment = true;
            foreach (var paragraph in TextProperties.EnumerateParagraphs(text))
            {
                // Encoding paragraph boundaries as br makes the DOM line feed recoverable on load.
                if (!firstParagraphSegment) html.Append("<br>");
                html.Append(WebUtility.HtmlEncode(
                    text.Substring(paragraph.Start, paragraph.Length)));
                firstParagraphSegment = false;
            }
            html.Append("</span>");
            // Empty runs leave the flag unchanged, so a trailing CR still pairs with an LF in the
            // next nonempty run.
            if (run.Text.Length > 0) continuesParagraph = run.Text[^1] is '\r';
            if (html.Length > maximumLength) throw new InvalidDataException("Rich text HTML is too large.");
        }
        return html.ToString();
    }

    /// <summary>
    /// Escapes for a single-quoted CSS string: quote and backslash get a backslash, and a control
    /// character becomes a hex escape ended by a space, so a tab becomes backslash, 9, space.
    /// </summary>
    private static string EscapeFamily(string family)
    {
        var value = new StringBuilder(family.Length);
        foreach (var character in family)
        {
            if (char.IsControl(character)) value.Append('\\').Append(((int)character)
                .ToString("X", CultureInfo.InvariantCulture)).Append(' ');
            else
            {
                if (character is '\'' or '\\')
                    value.Append('\\');
                value.Append(character);
            }
        }
        return value.ToString();
    }

    private static string ResolveColor(string color, TextProperties defaults)
    {
        var value = color.AsSpan();
        if (!value.IsEmpty && value[0] == '#') value = value[1..];
        // Accepts six or eight hex digits after an optional # and writes them back in uppercase
        // with the same count, so #ff00aa becomes #FF00AA; anything else falls back to the
        // defaults as eight digits in R, G, B, A order.
        if (value.Length is 6 or 8 && uint.TryParse(value, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var rgba))
            return "#" + rgba.ToString(value.Length == 6 ? "X6" : "X8", CultureInfo.InvariantCulture);
        return $"#{defaults.ColorR:X2}{defaults.ColorG:X2}{defaults.ColorB:X2}{defaults.ColorA:X2}";
    }
}
