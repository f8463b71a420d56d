/*
 * Turns an HTML rich-text fragment into a list of styled TextRun values. It can also return
 * per-paragraph list kinds and levels, and paragraph alignment ranges. ParseDocument checks its
 * limits, parses the fragment with AngleSharp, and walks the nodes recursively through Visit.
 * Visit derives each element's inherited style with ApplyStyle and feeds text and breaks into one
 * RunWriter. That writer collapses whitespace, merges runs of equal style, enforces the text, run
 * and paragraph limits, and records list item ranges. Finish must run before GetParagraphLists and
 * CopyParagraphs. ExtractUniformOpacity and the canonical validators form a separate strict path
 * limited to a fixed tag and style whitelist, and every rejection is an InvalidDataException.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Holds no state: each call builds its own parser, document and RunWriter.
/// </summary>
internal static class VlspRichTextParser
{
    /// <summary>
    /// Default input cap, also used unconditionally by ExtractUniformOpacity and as the cap on
    /// recorded paragraph starts in RunWriter.Add.
    /// </summary>
    private const int MaxHtmlLength = 100_000;
    private const int MaxRuns = 500;
    /// <summary>
    /// Nesting bound shared by Visit, ValidateCanonicalMarkup and the single-child descent in
    /// ExtractUniformOpacity.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Floor of the node budget; ParseDocument raises the budget to maxRuns * 4 when that is
    /// larger, so maxRuns 10000 allows 40000 visited nodes.
    /// </summary>
    private const int MaxNodes = 20_000;

    /// <summary>
    /// Returns only the runs and passes includeListStructure as false, so ul, ol and li are handled
    /// as plain blocks without list validation. A supplied paragraphs collection still receives
    /// alignment paragraphs.
    /// </summary>
    public static IReadOnlyList<TextRun> Parse(
        string html, float designToCanvas, bool preserveEmptyLines = false,
        int maxHtmlLength = MaxHtmlLength, int maxRuns = MaxRuns,
        float? baseCanvasFontSize = null, bool rejectUnsupportedStyles = false,
        bool rejectLossyFormatting = false, bool rejectOpacity = false,
        ICollection<TextParagraph>? paragraphs = null)
    {
        var parsed = ParseDocument(html, designToCanvas, preserveEmptyLines, maxHtmlLength, maxRuns,
            baseCanvasFontSize, rejectUnsupportedStyles, rejectLossyFormatting, rejectOpacity,
            false, paragraphs);
        return parsed.Runs;
    }

    /// <summary>
    /// Besides the runs, returns one list kind per output paragraph (0 none, 1 from ul, 2 from ol)
    /// and the matching nesting levels. Both lists are null when no list item was recorded, and the
    /// levels are also null when every level is zero.
    /// </summary>
    internal static (IReadOnlyList<TextRun> Runs, IReadOnlyList<int>? ParagraphLists,
        IReadOnlyList<int>? ParagraphListLevels) ParseDocument(
        string html, float designToCanvas, bool preserveEmptyLines = false,
        int maxHtmlLength = MaxHtmlLength, int maxRuns = MaxRuns,
        float? baseCanvasFontSize = null, bool rejectUnsupportedStyles = false,
        bool rejectLossyFormatting = false, bool rejectOpacity = false,
        bool includeListStructure = true, ICollection<TextParagraph>? paragraphs = null)
    {
        // Blank input returns before any argument check, so a bad scale or limit is not reported
        // for it, and the paragraphs collection is left untouched.
        if (string.IsNullOrWhiteSpace(html)) return ([], null, null);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxHtmlLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRuns);
        // Keeps the maxRuns * 4 node budget computed below within int range.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxRuns, int.MaxValue / 4);
        if (html.Length > maxHtmlLength)
            throw new InvalidDataException("Rich text HTML exceeds the input limit.");
        if (!float.IsFinite(designToCanvas) || designToCanvas <= 0)
            throw new ArgumentOutOfRangeException(nameof(designToCanvas));
        if (baseCanvasFontSize is { } baseSize &&
            (!float.IsFinite(baseSize) || baseSize <= 0))
            throw new ArgumentOutOfRangeException(nameof(baseCanvasFontSize));

        // Scripting is off in the parser options. Parsing the input as a fragment in a div context
        // of an empty document treats it as body content rather than a full page.
        var parser = new AngleSharp.Html.Parser.HtmlParser(new AngleSharp.Html.Parser.HtmlParserOptions
        { IsScripting = false });
        using var document = parser.ParseDocument(string.Empty);
        var container = document.CreateElement("div");
        var children = parser.ParseFragment(html, container);
        var writer = new RunWriter(preserveEmptyLines, maxHtmlLength, maxRuns,
            includeListStructure, paragraphs);
        int visited = 0;
        // Every top-level node starts from an empty style at depth 0 and shares one visited
        // counter. The alignment argument is -1 when no paragraphs are captured and 0 (left)
        // otherwise.
        foreach (var child in children)
            Visit(child, new TextRun(string.Empty), 0, designToCanvas, writer, ref visited,
                Math.Max(MaxNodes, maxRuns * 4), baseCanvasFontSize, rejectUnsupportedStyles,
                rejectLossyFormatting, rejectOpacity,
                paragraphs is null ? -1 : 0);
        // The order matters: Finish trims the tail and flushes the buffer, GetParagraphLists maps
        // ranges onto the text of those final runs, and CopyParagraphs uses the trimmed Length.
        var parsedRuns = writer.Finish();
        var (lists, listLevels) = writer.GetParagraphLists(parsedRuns);
        writer.CopyParagraphs();
        return (parsedRuns, lists, listLevels);
    }

    /// <summary>
    /// Removes uniform element opacity because native layers only expose a whole-layer fraction.
    /// </summary>
    /// <summary>
    /// A run carrying a baseline shift (sup/sub) or letter spacing has effects the native run list
    /// does not draw, so its HTML is kept beside the runs.
    /// </summary>
    internal static bool RequiresUnsupportedRichFormatting(TextRun run) =>
        run.BaselineShift != 0f || run.LetterSpacing is not null;

    /// <summary>
    /// Removes opacity declarations along a chain of single-child elements and multiplies them into
    /// opacity, then returns the rewritten inner HTML. For example, a span with opacity 0.5 that
    /// wraps only a span with opacity 50% around text x yields 0.25, and both style attributes
    /// become empty. The descent stops at the first node whose significant children are not exactly
    /// one element, or at a list element.
    /// </summary>
    internal static string ExtractUniformOpacity(string html, out float opacity)
    {
        opacity = 1f;
        if (html.Length > MaxHtmlLength)
            throw new InvalidDataException("Rich text HTML exceeds the input limit.");
        var parser = new AngleSharp.Html.Parser.HtmlParser(new AngleSharp.Html.Parser.HtmlParserOptions
        { IsScripting = false });
        using var document = parser.ParseDocument(string.Empty);
        var container = document.CreateElement("div");
        // The nodes are moved into the container so validation and InnerHtml see them. The ToArray
        // snapshot keeps the loop independent of those moves.
        foreach (var child in parser.ParseFragment(html, container).ToArray())
            container.AppendChild(child);
        // The whole tree must pass the whitelist before anything is rewritten, including parts the
        // descent never reaches.
        ValidateCanonicalMarkup(container);

        INode current = container;
        // Using up all MaxDepth + 1 iterations means the chain is deeper than the bound, which
        // ends in the structure-limit exception below.
        for (int depth = 0; depth <= MaxDepth; ++depth)
        {
            // Lists end the descent with the opacity gathered so far, so any opacity on a list
            // element or below it stays in the markup.
            if (current is IElement listElement && listElement.LocalName is "ul" or "ol" or "li")
                return container.InnerHtml;
            // Comments and whitespace-only text do not count as siblings, so indentation around a
            // single wrapper does not stop the descent.
            var elementChildren = current.ChildNodes
                .Where(node => node is not IComment &&
                    (node is not IText text || !string.IsNullOrWhiteSpace(text.Data)))
                .ToArray();
            if (elementChildren.Length != 1 || elementChildren[0] is not IElement element)
                return container.InnerHtml;
            string[] declarations = (element.GetAttribute("style") ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries);
            float uniform = 1f;
            var retained = new List<string>(declarations.Length);
            // Other declarations are kept in their original order. If one element has several
            // opacity declarations, the last one sets its factor.
            foreach (string declaration in declarations)
            {
                int colon = declaration.IndexOf(':');
                if (colon <= 0 || !declaration[..colon].Trim()
                    .Equals("opacity", StringComparison.OrdinalIgnoreCase))
                {
                    retained.Add(declaration);
                    continue;
                }
                string value = declaration[(colon + 1)..].Trim();
                bool percent = value.EndsWith('%');
                // A percentage is divided by 100 and the result is clamped to 0..1, so 50% gives
                // 0.5 and 1.5 gives 1. A value that cannot be parsed throws rather than being
                // dropped.
                if (!float.TryParse(percent ? value[..^1] : value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ||
                    !float.IsFinite(parsed))
                    throw new InvalidDataException("Rich text HTML opacity cannot be represented.");
                uniform = Math.Clamp(percent ? parsed / 100f : parsed, 0f, 1f);
            }
            opacity *= uniform;
            // An element whose only declaration was opacity is left with an empty style attribute.
            element.SetAttribute("style", string.Join(';', retained));
            current = element;
        }
        throw new InvalidDataException("Rich text HTML exceeds the structure limit.");
    }

    /// <summary>
    /// Walks the tree depth first with an explicit stack, so deep input cannot overflow the call
    /// stack. Direct children of the container sit at depth 0, and the container itself is checked
    /// too. Text passes, while comments and any other non-element node throw.
    /// </summary>
    private static void ValidateCanonicalMarkup(IElement container, bool allowParagraphAlignment = false)
    {
        ValidateCanonicalElement(container, allowParagraphAlignment);
        var pending = new Stack<(INode Node, int Depth)>();
        foreach (var child in container.ChildNodes) pending.Push((child, 0));
        int visited = 0;
        while (pending.TryPop(out var item))
        {
            if (++visited > MaxNodes || item.Depth > MaxDepth)
                throw new InvalidDataException("Rich text HTML exceeds the structure limit.");
            if (item.Node is IText) continue;
            if (item.Node is not IElement element)
                throw new InvalidDataException("Rich text HTML contains opaque markup.");
            ValidateCanonicalElement(element, allowParagraphAlignment);
            foreach (var child in element.ChildNodes)
                pending.Push((child, item.Depth + 1));
        }
    }

    /// <summary>
    /// Accepts only XHTML-namespace tags from the fixed list, no attribute other than style, and
    /// only whitelisted properties with canonical values. A declaration without a colon gets an
    /// empty property name and so throws.
    /// </summary>
    private static void ValidateCanonicalElement(IElement element, bool allowParagraphAlignment)
    {
        bool supported = element.NamespaceUri == "http://www.w3.org/1999/xhtml" &&
            element.LocalName is "div" or "span" or "strong" or "b" or "em" or "i" or "u" or
                "s" or "del" or "strike" or "br" or "p" or "ul" or "ol" or "li";
        if (!supported)
            throw new InvalidDataException("Rich text HTML contains opaque markup.");
        if (element.Attributes.Any(attribute => attribute.Name != "style"))
            throw new InvalidDataException("Rich text HTML contains opaque attributes.");

        string style = element.GetAttribute("style") ?? string.Empty;
        string[] declarations = style.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (string declaration in declarations)
        {
            int colon = declaration.IndexOf(':');
            string property = colon > 0 ? declaration[..colon].Trim().ToLowerInvariant() : string.Empty;
            bool supportedProperty = property is "font-size" or "font-family" or "font-weight" or
                "white-space" or "font-style" or "color" or "letter-spacing" or "vertical-align" or
                "text-decoration" or "text-decoration-line" or "opacity";
            // text-align is allowed only when the caller allows paragraph alignment; Visit allows
            // it exactly when paragraphs are being captured.
            if (!supportedProperty && !(
                allowParagraphAlignment && property.Equals("text-align", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Rich text HTML contains opaque styles.");
            if (!IsCanonicalStyleValue(property, declaration[(colon + 1)..].Trim()))
                throw new InvalidDataException("Rich text HTML contains opaque style values.");
        }
    }

    /// <summary>
    /// Receives a property name that the caller has already lowercased. Properties without a case
    /// here, such as opacity and vertical-align, accept any value.
    /// </summary>
    private static bool IsCanonicalStyleValue(string name, string value)
    {
        string lower = value.ToLowerInvariant();
        // font-weight takes a keyword or an integer from 100 to 900, so 550 passes and bolder
        // fails. A decoration value needs at least one token, and every token must be underline or
        // line-through.
        return name switch
        {
            "text-align" => lower is "left" or "center" or "right" or "justify" or
                "start" or "end",
            "font-weight" => lower is "normal" or "bold" ||
                (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight) &&
                 weight is >= 100 and <= 900),
            "font-style" => lower is "normal" or "italic" or "oblique",
            "text-decoration" or "text-decoration-line" => lower is "none" || (lower.Length > 0 &&
                lower.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                     .All(token => token is "underline" or "line-through")),
            "white-space" => lower == "pre-wrap",
            "font-family" => IsSupportedFontFamily(value) &&
                lower is not ("inherit" or "initial" or "unset" or "revert" or "revert-layer"),
            "font-size" => IsCanonicalMetric(lower, positive: true, allowPercent: true),
            "letter-spacing" => lower == "normal" || IsCanonicalMetric(lower, positive: false),
            "color" => IsCanonicalColor(value),
            _ => true,
        };
    }

    /// <summary>
    /// The unit suffixes are matched in lowercase only, because the caller lowercases the value.
    /// With positive set, the number must be above zero and carry a unit or percent: 12px passes
    /// and 12 fails. Otherwise a unitless number passes only as 0, so -1px and 0 pass while 2
    /// fails.
    /// </summary>
    private static bool IsCanonicalMetric(string value, bool positive, bool allowPercent = false)
    {
        bool unit = value.EndsWith("px", StringComparison.Ordinal) ||
            value.EndsWith("pt", StringComparison.Ordinal) ||
            value.EndsWith("em", StringComparison.Ordinal);
        bool percent = allowPercent && value.EndsWith('%');
        string number = unit ? value[..^2] : percent ? value[..^1] : value;
        return float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture,
                   out float parsed) &&
               float.IsFinite(parsed) &&
               (!positive ? (unit || parsed == 0) : parsed > 0 && (unit || percent));
    }

    /// <summary>
    /// A hex color needs 3, 4, 6 or 8 hex digits after the hash. The rgb() and rgba() forms must
    /// also parse through ImportedSceneMapper.TryParseCssColor, and named colors are rejected.
    /// </summary>
    private static bool IsCanonicalColor(string value)
    {
        if (value.StartsWith('#'))
        {
            return value.Length is 4 or 5 or 7 or 9 &&
                uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out _);
        }
        return (value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase)) &&
               value.EndsWith(')') && ImportedSceneMapper.TryParseCssColor(value, out _);
    }

    /// <summary>
    /// Visits one node with the style inherited from its parent and the enclosing paragraph
    /// alignment. Every call counts toward the shared node budget. Non-XHTML elements are dropped
    /// together with all their descendants, while unlisted XHTML elements are still descended into.
    /// </summary>
    private static void Visit(INode node, TextRun style, int depth, float scale, RunWriter writer,
        ref int visited, int maxNodes, float? baseCanvasFontSize, bool rejectUnsupportedStyles,
        bool rejectLossyFormatting, bool rejectOpacity, int alignment)
    {
        if (++visited > maxNodes || depth > MaxDepth)
            throw new InvalidDataException("Rich text HTML exceeds the structure limit.");
        if (node is IText text)
        {
            writer.Append(text.Data, style, alignment);
            return;
        }
        if (node is not IElement element) return;
        // Native runs are explicit constructor properties; arbitrary markup has no safe text semantics.
        if (element.NamespaceUri != "http://www.w3.org/1999/xhtml") return;
        string name = element.LocalName;
        if (name is "script" or "iframe" or "object" or "style" or "embed" or "title" or
            "template" or "noscript" or "head")
            return; // Drop all text from dynamic or embedded content.
        // Outside strict mode, sup and sub pass through as unstyled inline elements, because
        // ApplyStyle only derives a shift from vertical-align.
        if (rejectUnsupportedStyles && name is "sup" or "sub")
            throw new InvalidDataException("Rich text HTML baseline alignment cannot replace structured runs.");
        // Consecutive br elements collapse into one newline unless preserveEmptyLines is set,
        // because Break adds a newline after an existing one only when that flag is set.
        if (name == "br") { writer.Break(style, true, false, false, alignment); return; }
        // In list mode every ul and ol subtree must also pass the canonical whitelist. text-align
        // is allowed there only when paragraphs are captured.
        if (writer.IncludeListStructure)
        {
            ValidateListElement(element);
            if (name is "ul" or "ol")
                ValidateCanonicalMarkup(element, allowParagraphAlignment: writer.CaptureParagraphs);
            // A list with no element children produces no text and no paragraph break.
            if (name is "ul" or "ol" && element.Children.Length == 0) return;
        }
        bool block = name is "p" or "div" or "pre" or "h1" or "h2" or "h3" or "h4"
            or "h5" or "h6" or "li" or "ul" or "ol" or "tr" or "blockquote" or "section" or "article";
        // Only block elements read their own text-align, and only when paragraphs are captured;
        // inline elements keep the enclosing alignment.
        int paragraphAlignment = block && writer.CaptureParagraphs
            ? ReadAlignment(element, alignment) : alignment;
        // The leading break uses the parent's style and alignment to close any open paragraph. It
        // is not forced, so it adds nothing when the text already ends in a newline.
        if (block) writer.Break(style, false, false, false, alignment);
        // Marks where this element's text begins, both for list item ranges and for spotting
        // blocks that produced no text.
        int paragraphStart = writer.Length;
        // The && binds tighter than ||. In list mode, any opacity on a list element or inside one
        // throws, because the flag is passed down to all descendants.
        bool rejectNestedOpacity = rejectOpacity || writer.IncludeListStructure &&
            name is "ul" or "ol" or "li";
        var next = ApplyStyle(style, element, scale, baseCanvasFontSize, rejectUnsupportedStyles,
            rejectLossyFormatting, rejectNestedOpacity);
        bool emittedList = false;
        foreach (var child in element.ChildNodes)
        {
            if (writer.IncludeListStructure && name == "li")
            {
                // Nested lists stay with their own item: inline labels before the nested
                // sibling form the item, and pure indentation whitespace would just create
                // an extra paragraph.
                if (child is IElement { LocalName: "ul" or "ol" } && !emittedList)
                {
                    // At the item's first nested list, the item's own text is closed as a
                    // paragraph and recorded before the nested items record theirs, so ranges are
                    // stored in text order. The break is forced when the label is empty, so the
                    // item still gets its own paragraph.
                    writer.Break(next, writer.Length == paragraphStart, trailingBlock: true,
                        preserveEmptyParagraph: true, alignment: paragraphAlignment);
                    writer.RecordListParagraphs(paragraphStart, element.ParentElement!);
                    emittedList = true;
                }
                // Whitespace inside an item is skipped after a nested list, and also when the item
                // holds a p or div wrapper whose own block breaks already separate it.
                if (child is IText gap && string.IsNullOrWhiteSpace(gap.Data))
                {
                    if (emittedList) continue;
                    if (element.Children.Any(item => item.LocalName is "p" or "div"))
                        continue;
                }
            }
            Visit(child, next, depth + 1, scale, writer, ref visited, maxNodes, baseCanvasFontSize,
                rejectUnsupportedStyles, rejectLossyFormatting, rejectNestedOpacity, paragraphAlignment);
        }
        // Items without a nested list record their range after their children are visited.
        if (writer.IncludeListStructure && name == "li" && !emittedList)
            writer.RecordListParagraphs(paragraphStart, element.ParentElement!);
        // The closing break is forced for a block that produced no text, and such empty paragraphs
        // are kept in list mode. Marking it as a trailing block lets Finish drop a final newline.
        if (block)
            writer.Break(next, writer.Length == paragraphStart, trailingBlock: true,
                preserveEmptyParagraph: writer.IncludeListStructure, alignment: paragraphAlignment);
    }

    /// <summary>
    /// The last recognised text-align declaration wins, case-insensitively, and unknown values keep
    /// the earlier result. The codes are 0 for left or start, 1 for center, 2 for right or end, and
    /// 3 for justify. For example, Center on a block gives 1.
    /// </summary>
    private static int ReadAlignment(IElement element, int inherited)
    {
        foreach (string declaration in (element.GetAttribute("style") ?? string.Empty).Split(';'))
        {
            int colon = declaration.IndexOf(':');
            if (colon <= 0 || !declaration[..colon].Trim().Equals(
                "text-align", StringComparison.OrdinalIgnoreCase)) continue;
            inherited = declaration[(colon + 1)..].Trim().ToLowerInvariant() switch
            {
                "left" or "start" => 0,
                "center" => 1,
                "right" or "end" => 2,
                "justify" => 3,
                _ => inherited,
            };
        }
        return inherited;
    }

    /// <summary>
    /// A ul or ol must not sit directly inside another list, and it may hold only li elements,
    /// comments and whitespace. An li must sit in a list, and its children are split at the first
    /// nested list into content before and lists after.
    /// </summary>
    private static void ValidateListElement(IElement element)
    {
        if (element.LocalName is not ("ul" or "ol" or "li")) return;
        if (element.Attributes.Any(attribute => attribute.Name != "style"))
            throw new InvalidDataException("Rich text list attributes cannot be represented by native paragraphs.");
        if (element.LocalName is "ul" or "ol")
        {
            if (element.ParentElement is { LocalName: "ul" or "ol" })
                throw new InvalidDataException("Rich text list has no parent item.");
            if (element.ChildNodes.Any(child => child is not IElement { LocalName: "li" } and
                not IComment && (child is not IText text || !string.IsNullOrWhiteSpace(text.Data))))
                throw new InvalidDataException("Rich text nested or malformed lists cannot be represented.");
            return; // List markers and nested item ranges are recorded on the <li> path.
        }
        // For an item holding Item, a b element and then a ul, children holds the text and the b
        // element, and listChildren holds the ul.
        var children = element.ChildNodes.TakeWhile(child =>
            child is not IElement { LocalName: "ul" or "ol" }).ToArray();
        var listChildren = element.ChildNodes.Skip(children.Length);
        // A <li> item must sit in a list and hold at most one paragraph wrapper; inline and
        // paragraph wrappers must not hide hard blocks or nested lists, and only nested lists
        // may follow the item content.
        if (element.ParentElement?.LocalName is not ("ul" or "ol") ||
            children.OfType<IElement>().Count(node => node.LocalName is "p" or "div") > 1 ||
            children.OfType<IElement>().Any(node => node.LocalName is not ("div" or "span" or "strong" or
                "em" or "b" or "i" or "u" or "s" or "del" or "strike" or "p") ||
                node.QuerySelector("ul,ol,li,p,div,br,h1,h2,h3,h4,h5,h6," +
                    "blockquote,pre,section,article") is not null) ||
            children.Any(node => node.TextContent.Any(value => value is '\n' or '\r' or
                '\v' or '\f' or '\u0085' or '\u2028' or '\u2029')) ||
            listChildren.Any(child => child is not IComment &&
                child is not IElement { LocalName: "ul" or "ol" } &&
                (child is not IText text || !string.IsNullOrWhiteSpace(text.Data))))
            throw new InvalidDataException("Rich text list item contains unsupported paragraph structure.");
        // Some DOCX converters wrap item content in a paragraph; it must be the
        // only child rather than mixing paragraphs with unwrapped inline content.
        var paragraph = children.OfType<IElement>().FirstOrDefault(node => node.LocalName is "p" or "div");
        // A p or div wrapper must be the item's only significant content before any nested list.
        if (paragraph is not null && children.Any(child => child != paragraph &&
                child is not IComment &&
                (child is not IText text || !string.IsNullOrWhiteSpace(text.Data))))
            throw new InvalidDataException("Rich text list item mixes paragraph and inline content.");
    }

    /// <summary>
    /// Derives a child style in a fixed order: tag semantics first, then the inline-metrics and
    /// strict checks, then font-size so that later em values see the new size. After that it
    /// rescales the inherited baseline, applies the remaining declarations in order, and finally
    /// puts inherited decorations back.
    /// </summary>
    private static TextRun ApplyStyle(
        TextRun style,
        IElement element,
        float scale,
        float? baseCanvasFontSize,
        bool rejectUnsupportedStyles,
        bool rejectLossyFormatting,
        bool rejectOpacity)
    {
        // Read before any change, so a child's text-decoration none cannot remove an underline or
        // line-through inherited from an ancestor.
        bool inheritedUnderline = style.ResolveUnderline(false);
        bool inheritedStrikethrough = style.ResolveStrikethrough(false);
        style = element.LocalName switch
        {
            "strong" or "b" => style with { Bold = true, FontWeight = 700 },
            "em" or "i" => style with
            {
                Italic = true,
                ItalicOverride = true,
                FontSlant = null,
            },
            "u" => style with { Underline = true, UnderlineOverride = true },
            "strike" or "del" or "s" => style with { Strikethrough = true },
            _ => style,
        };
        string[] inlineStyle = (element.GetAttribute("style") ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        // Only these elements have their inline style read. Any other element, such as sup or a
        // table cell, keeps the inherited style unchanged.
        bool styled = element.LocalName is "p" or "div" or "pre" or "h1" or "h2" or "h3" or "h4"
            or "h5" or "h6" or "li" or "ul" or "ol" or "blockquote" or "span" or "strong" or "em"
            or "b" or "i" or "u" or "s" or "del" or "strike";
        // Only inline elements whose display is inline, or not set, may apply vertical-align.
        bool inlineMetrics = element.LocalName is "b" or "i" or "u" or "s" or "del" or "strike"
            or "strong" or "em" or "span";
        foreach (string declaration in inlineStyle)
        {
            int colon = declaration.IndexOf(':');
            if (colon > 0 && declaration[..colon].Trim()
                .Equals("display", StringComparison.OrdinalIgnoreCase) &&
                !declaration[(colon + 1)..].Trim()
                    .Equals("inline", StringComparison.OrdinalIgnoreCase))
                inlineMetrics = false;
        }
        // In strict mode, an element whose style is ignored throws when it carries any inline
        // style or sits inside a baseline shift.
        if ((rejectUnsupportedStyles || rejectLossyFormatting) && !styled &&
            (style.BaselineShift != 0 || inlineStyle.Length > 0))
            throw new InvalidDataException("Rich text HTML has unsupported inline metrics.");
        // In strict mode, a block or non-inline element throws when it inherits a baseline shift
        // or declares a nonzero vertical-align.
        if ((rejectUnsupportedStyles || rejectLossyFormatting) && !inlineMetrics)
        {
            if (style.BaselineShift != 0)
                throw new InvalidDataException("Rich text HTML baseline crosses an unsupported layout context.");
            foreach (string declaration in inlineStyle)
            {
                int colon = declaration.IndexOf(':');
                if (colon > 0 && declaration[..colon].Trim()
                        .Equals("vertical-align", StringComparison.OrdinalIgnoreCase))
                {
                    string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();
                    if (value is not ("baseline" or "0" or "0px" or "0%" or "0em"))
                        throw new InvalidDataException("Rich text HTML baseline alignment cannot replace structured runs.");
                }
            }
        }
        if (!styled) return style;
        // The size in effect before this element; em and percent sizes resolve against it.
        float? parentFontSize = style.FontSize ?? baseCanvasFontSize;
        foreach (string declaration in inlineStyle)
        {
            int colon = declaration.IndexOf(':');
            if (colon > 0 && declaration[..colon].Trim()
                .Equals("font-size", StringComparison.OrdinalIgnoreCase) &&
                TryParseFontSize(declaration[(colon + 1)..].Trim(), scale, parentFontSize,
                    rejectLossyFormatting, out float size))
                style = style with { FontSize = size };
        }
        float? fontSize = style.FontSize ?? baseCanvasFontSize;
        float inheritedBaselineEm = style.BaselineShift;
        // BaselineShift is in em of the run's own font size, so a size change rescales the
        // inherited shift to keep the same offset. For example, a parent at 20 with 0.3em and a
        // child at 10 gives 0.6em.
        if (inheritedBaselineEm != 0 && fontSize != parentFontSize)
        {
            if (parentFontSize is not { } parentSize || fontSize is not { } currentSize)
                throw new InvalidDataException("Rich text HTML inherited baseline needs a known font size.");
            inheritedBaselineEm *= parentSize / currentSize;
            if (!float.IsFinite(inheritedBaselineEm))
                throw new InvalidDataException("Rich text HTML inherited baseline is not finite.");
            style = style with { BaselineShift = inheritedBaselineEm };
        }
        foreach (string declaration in inlineStyle)
        {
            int colon = declaration.IndexOf(':');
            if (colon <= 0) continue;
            string property = declaration[..colon].Trim().ToLowerInvariant();
            string value = declaration[(colon + 1)..].Trim();
            switch (property)
            {
                case "opacity":
                    if (rejectOpacity)
                        throw new InvalidDataException("Rich text HTML partial group opacity cannot be represented by native runs.");
                    break;
                case "vertical-align":
                    if (!inlineMetrics) break;
                    // The new shift adds to the inherited, rescaled shift. Non-inline elements
                    // ignore vertical-align here.
                    if (TryParseBaseline(value, scale, fontSize, out float shift) &&
                        float.IsFinite(inheritedBaselineEm + shift))
                        style = style with { BaselineShift = inheritedBaselineEm + shift };
                    else if (rejectUnsupportedStyles || rejectLossyFormatting)
                        throw new InvalidDataException("Rich text HTML baseline alignment cannot replace structured runs.");
                    break;
                case "font-weight":
                    string weightName = value.ToLowerInvariant();
                    // A value that cannot be parsed becomes 0 and so falls outside 100..900 and is
                    // ignored. Bold follows the weight from 700 up.
                    int weight = weightName switch
                    {
                        "normal" => 400,
                        "bold" => 700,
                        _ => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                            ? parsed : 0,
                    };
                    if (weight is >= 100 and <= 900)
                        style = style with { FontWeight = weight, Bold = weight >= 700 };
                    break;
                case "font-style":
                    if (value.Equals("normal", StringComparison.OrdinalIgnoreCase))
                        style = style with { Italic = false, ItalicOverride = false, FontSlant = null };
                    else if (value.Equals("italic", StringComparison.OrdinalIgnoreCase))
                        style = style with { Italic = true, ItalicOverride = true, FontSlant = null };
                    else if (value.Equals("oblique", StringComparison.OrdinalIgnoreCase))
                        style = style with
                        {
                            Italic = true,
                            ItalicOverride = true,
                            FontSlant = TextFontSlant.Oblique,
                        };
                    break;
                case "text-decoration":
                case "text-decoration-line":
                    // A whole-value none clears decorations. Ignored text-decoration-color or
                    // style declarations must not erase a valid underline or line-through.
                    if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        style = style with
                        {
                            Underline = false,
                            UnderlineOverride = false,
                            Strikethrough = false,
                        };
                        break;
                    }
                    var decorations = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    bool underline = Array.Exists(decorations,
                        token => token.Equals("underline", StringComparison.OrdinalIgnoreCase));
                    bool lineThrough = Array.Exists(decorations,
                        token => token.Equals("line-through", StringComparison.OrdinalIgnoreCase));
                    if (!underline && !lineThrough) break;
                    style = style with
                    {
                        Underline = underline,
                        UnderlineOverride = underline,
                        Strikethrough = lineThrough,
                    };
                    break;
                case "font-family":
                    if ((rejectUnsupportedStyles || rejectLossyFormatting) &&
                        !IsSupportedFontFamily(value))
                        throw new InvalidDataException("Rich text HTML font family cannot replace structured runs.");
                    // Values with parentheses or backslashes, or longer than 256 characters, leave
                    // the family unchanged; otherwise ImportedSceneMapper.PickFontFamily chooses
                    // it.
                    if (value.Length > 0 && value.Length <= 256 &&
                        !value.Contains('(') && !value.Contains('\\'))
                        style = style with { FontFamily = ImportedSceneMapper.PickFontFamily(value) };
                    break;
                case "letter-spacing":
                    if (value.Equals("normal", StringComparison.OrdinalIgnoreCase))
                    {
                        style = style with { LetterSpacing = 0 };
                        break;
                    }
                    bool points = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase);
                    bool pixels = value.EndsWith("px", StringComparison.OrdinalIgnoreCase);
                    bool em = value.EndsWith("em", StringComparison.OrdinalIgnoreCase);
                    string number = points || pixels || em ? value[..^2] : value;
                    if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float spacing) ||
                        (!points && !pixels && !em && spacing != 0))
                        break;
                    // em spacing uses the current font size and is skipped when that size is
                    // unknown, since NaN fails the finite check. Points are converted at 96/72 and
                    // then scaled, so 3pt at scale 2 gives 8.
                    float unit = em
                        ? (style.FontSize ?? baseCanvasFontSize ?? float.NaN)
                        : scale * (points ? 96f / 72f : 1f);
                    spacing *= unit;
                    if (!float.IsFinite(spacing)) break;
                    // Outside strict mode, spacing is clamped to -100..500 rather than rejected.
                    if (rejectLossyFormatting && spacing is < -100f or > 500f)
                        throw new InvalidDataException("Rich text HTML spacing would change native metrics.");
                    style = style with
                    {
                        LetterSpacing = Math.Clamp(spacing, -100f, 500f),
                    };
                    break;
                case "color":
                    // Four- and eight-digit hex values are kept as #RRGGBBAA, so #abcd becomes
                    // #AABBCCDD. Other forms go through TryParseCssColor and get six digits when
                    // fully opaque, eight otherwise.
                    if (value.StartsWith('#') && value.Length is 5 or 9)
                    {
                        if (uint.TryParse(value.Length == 5
                            ? $"{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}{value[4]}{value[4]}"
                            : value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                            style = style with { ColorHex = $"#{rgba:X8}" };
                    }
                    else if (ImportedSceneMapper.TryParseCssColor(value, out var rgba))
                        style = style with
                        {
                            ColorHex = rgba.A == 255
                                ? $"#{rgba.R:X2}{rgba.G:X2}{rgba.B:X2}"
                                : $"#{rgba.R:X2}{rgba.G:X2}{rgba.B:X2}{rgba.A:X2}",
                        };
                    break;
            }
        }
        if (inheritedUnderline) style = style with { Underline = true, UnderlineOverride = true };
        if (inheritedStrikethrough) style = style with { Strikethrough = true };
        return style;
    }

    /// <summary>
    /// Converts a vertical-align value into a shift in em of the given font size. em values pass
    /// through unchanged. px and pt are scaled and then divided by the size: 4px at scale 2 and
    /// size 16 gives 0.5. A zero percentage passes, but a nonzero percentage, a keyword such as
    /// super, or an unknown size returns false.
    /// </summary>
    private static bool TryParseBaseline(
        string value, float scale, float? fontSize, out float shift)
    {
        shift = 0;
        if (value.Equals("baseline", StringComparison.OrdinalIgnoreCase)) return true;
        bool em = value.EndsWith("em", StringComparison.OrdinalIgnoreCase);
        bool point = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase);
        bool pixel = value.EndsWith("px", StringComparison.OrdinalIgnoreCase);
        string number = em || point || pixel ? value[..^2]
            : value.EndsWith('%') ? value[..^1] : value;
        if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ||
            !float.IsFinite(parsed)) return false;
        if (parsed == 0) return true;
        if (em) shift = parsed;
        else if ((point || pixel) && fontSize is { } size)
            shift = parsed * scale * (point ? 96f / 72f : 1f) / size;
        else return false;
        return float.IsFinite(shift);
    }

    /// <summary>
    /// Rejects empty values, values over 256 characters, and values with parentheses or
    /// backslashes. An unquoted value is accepted as is, even a comma list. A quoted first name
    /// must close and contain no comma, so 'Arial', sans-serif passes.
    /// </summary>
    private static bool IsSupportedFontFamily(string value)
    {
        if (value.Length > 256 || value.Length == 0 || value.Contains('(') || value.Contains('\\'))
            return false;
        if (value[0] is not ('"' or '\'')) return true;
        int end = value.IndexOf(value[0], startIndex: 1);
        return end > 0 && !value.AsSpan(1, end - 1).Contains(',');
    }

    /// <summary>
    /// Returns a size in canvas units. px and unitless values are multiplied by scale, and pt also
    /// by 96/72. em and percent resolve against the parent canvas size, which is already scaled.
    /// For example, 12pt at scale 1.5 gives 24. An unknown parent size makes em fail through NaN.
    /// Outside strict mode the result is clamped to 1..1000.
    /// </summary>
    private static bool TryParseFontSize(
        string value, float scale, float? parentFontSize,
        bool rejectLossyFormatting, out float size)
    {
        float unit = scale;
        string number = value;
        if (value.EndsWith("em", StringComparison.OrdinalIgnoreCase))
        {
            unit = parentFontSize ?? float.NaN;
            number = value[..^2];
        }
        else if (value.EndsWith('%'))
        {
            unit = (parentFontSize ?? float.NaN) / 100f;
            number = value[..^1];
        }
        else if (value.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
        {
            unit *= 96f / 72f;
            number = value[..^2];
        }
        else if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase))
            number = value[..^2];
        size = 0;
        if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ||
            !float.IsFinite(parsed * unit) || parsed <= 0) return false;
        size = parsed * unit;
        if (rejectLossyFormatting && size is < 1f or > 1000f)
            throw new InvalidDataException("Rich text HTML font size would change native metrics.");
        size = Math.Clamp(size, 1f, 1000f);
        return true;
    }

    /// <summary>
    /// Buffers characters of the current style in _text and turns them into a run when the style
    /// changes. Length counts every character emitted, whether in runs or in the buffer, and Last
    /// and RemoveLast see through both.
    /// </summary>
    private sealed class RunWriter(bool preserveEmptyLines, int maxLength, int maxRuns,
        bool includeListStructure, ICollection<TextParagraph>? paragraphs)
    {
        private readonly List<TextRun> _runs = [];
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Style of the buffered text; compared by record value equality.
        /// </summary>
        private TextRun? _style;
        /// <summary>
        /// Set when the last character added was a closing block newline, so Finish can drop it.
        /// </summary>
        private bool _lastWasBlock;
        // Level-split ranges: list kind plus nesting depth decide bullet/number ordinal state.
        private readonly List<(int Start, int End, int Kind, int Level, IElement Element)> _listRanges = [];
        /// <summary>
        /// Start offset and alignment of each paragraph, kept only when paragraphs are captured.
        /// </summary>
        private readonly List<(int Text, int Alignment)>? _paragraphStarts =
            paragraphs is null ? null : [];

        public bool IncludeListStructure => includeListStructure;
        public bool CaptureParagraphs => paragraphs is not null;
        public int Length { get; private set; }

        /// <summary>
        /// The level is the number of ul or ol ancestors above the item's own list, so a top-level
        /// list gets 0. The range runs from start to the current Length.
        /// </summary>
        public void RecordListParagraphs(int start, IElement container)
        {
            int level = 0;
            for (var ancestor = container.ParentElement; ancestor is not null;
                 ancestor = ancestor.ParentElement)
                if (ancestor.LocalName is "ul" or "ol") ++level;
            // Reject deeper nesting entirely; clamping would merge distinct DOCX
            // indent levels into one miscounted ordinal sequence.
            if (level > 8) throw new InvalidDataException("Rich text list exceeds the nesting limit.");
            // Outer items record at their first nested list, so range starts are stored in
            // increasing order. GetParagraphLists relies on that when it scans forward.
            _listRanges.Add((start, Length, container.LocalName == "ol" ? 2 : 1, level, container));
        }

        public (IReadOnlyList<int>? Kinds, IReadOnlyList<int>? Levels) GetParagraphLists(
            IReadOnlyList<TextRun> runs)
        {
            if (_listRanges.Count == 0) return (null, null);
            // Offsets in the ranges refer to this concatenated final text.
            string text = string.Concat(runs.Select(run => run.Text));
            var kinds = new List<int>();
            var levels = new List<int>();
            int range = 0;
            // At most 9 levels (0-8), allocated once per call rather than per paragraph.
            var levelContainers = new IElement?[9];
            foreach (var (start, _) in TextProperties.EnumerateParagraphs(text))
            {
                // Skips ranges that ended at or before this paragraph. A range matches when the
                // paragraph starts inside it, or exactly at its start when the range is empty.
                while (range < _listRanges.Count && start > _listRanges[range].Start &&
                    start >= _listRanges[range].End) ++range;
                int kind = range < _listRanges.Count &&
                    start >= _listRanges[range].Start &&
                    (start < _listRanges[range].End ||
                     start == _listRanges[range].Start)
                    ? _listRanges[range].Kind : 0;
                int level = kind != 0 ? _listRanges[range].Level : 0;
                // Each level remembers the ol that owns its current numbering. A paragraph from a
                // different ol at an occupied level throws. Unordered or non-list paragraphs clear
                // their level, and every paragraph clears all deeper levels.
                if (kind == 2 &&
                    levelContainers[level] is { } activeContainer &&
                    activeContainer != _listRanges[range].Element)
                    throw new InvalidDataException("Rich text list restart cannot be represented by native paragraphs.");
                Array.Clear(levelContainers, level + 1, levelContainers.Length - 1 - level);
                levelContainers[level] = kind == 2
                    ? _listRanges[range].Element : null;
                kinds.Add(kind);
                levels.Add(level);
            }
            // The gathered kinds and levels must pass TextProperties.AreValidListLevels, or the
            // call throws.
            if (!TextProperties.AreValidListLevels(kinds.Count, 0, kinds, levels))
                throw new InvalidDataException("Rich text list hierarchy cannot be represented.");
            return (kinds, levels.Any(level => level != 0) ? levels : null);
        }

        /// <summary>
        /// Carriage returns become newlines. Without preserveEmptyLines, whitespace collapses:
        /// other whitespace becomes a space, leading whitespace is dropped, repeated spaces and
        /// newlines merge, and a space before a newline is removed. For example, a, two spaces, two
        /// newlines, a space and b yields a, a newline and b.
        /// </summary>
        public void Append(string text, TextRun style, int alignment)
        {
            foreach (char raw in text)
            {
                char value = raw == '\r' ? '\n' : raw;
                if (!preserveEmptyLines && char.IsWhiteSpace(value))
                {
                    value = value == '\n' ? '\n' : ' ';
                    char previous = Last;
                    if (Length == 0 || (value == ' ' && previous is ' ' or '\n') ||
                        (value == '\n' && previous == '\n')) continue;
                    if (value == '\n' && previous == ' ') RemoveLast();
                }
                Add(value, style, alignment);
                _lastWasBlock = false;
            }
        }

        /// <summary>
        /// A trailing space is removed first. A newline is added when forced with empty lines or
        /// empty paragraphs preserved, or when text exists and does not already end in a newline.
        /// </summary>
        public void Break(TextRun style, bool force, bool trailingBlock = false,
            bool preserveEmptyParagraph = false, int alignment = -1)
        {
            if (!preserveEmptyLines && Last == ' ') RemoveLast();
            // HTML block elements are hard paragraph boundaries, including nested divs.
            if (force && (preserveEmptyLines || preserveEmptyParagraph) ||
                (Length > 0 && Last != '\n'))
            {
                Add('\n', style, alignment);
                _lastWasBlock = trailingBlock;
            }
        }

        /// <summary>
        /// With empty lines preserved or list ranges recorded, only a final block newline is
        /// removed, so empty list paragraphs survive. Otherwise all trailing whitespace is trimmed.
        /// </summary>
        public IReadOnlyList<TextRun> Finish()
        {
            if (preserveEmptyLines || _listRanges.Count > 0)
            {
                if (_lastWasBlock && Last == '\n') RemoveLast(); // Do not pad between siblings.
            }
            else
            {
                while (Length > 0 && char.IsWhiteSpace(Last)) RemoveLast();
            }
            Flush();
            return _runs;
        }

        /// <summary>
        /// Each paragraph ends one character before the next start, so ab, a newline and cd gives
        /// (0, 2) and (3, 2). The final paragraph ends at Length.
        /// </summary>
        public void CopyParagraphs()
        {
            if (paragraphs is null || _paragraphStarts is null) return;
            // Output with no characters still reports one empty paragraph at 0 with alignment 0.
            if (_paragraphStarts.Count == 0) _paragraphStarts.Add((0, 0));
            for (int i = 0; i < _paragraphStarts.Count; ++i)
            {
                var (start, alignment) = _paragraphStarts[i];
                int paragraphEnd = i + 1 < _paragraphStarts.Count
                    ? _paragraphStarts[i + 1].Text - 1
                    : Length;
                // Paragraph length includes the native newline, except for the final paragraph.
                paragraphs.Add(new TextParagraph(start, paragraphEnd - start, alignment));
            }
        }

        /// <summary>
        /// Returns the null character when nothing has been written. A run never holds empty text,
        /// because Flush skips an empty buffer and RemoveLast drops one-character runs.
        /// </summary>
        private char Last => _text.Length > 0 ? _text[^1]
            : _runs.Count > 0 ? _runs[^1].Text[^1] : '\0';

        /// <summary>
        /// The first character opens paragraph 0. A paragraph that starts here with no characters
        /// yet takes the current alignment. Each newline-class character opens the next paragraph
        /// at Length + 1, capped at MaxHtmlLength starts.
        /// </summary>
        private void Add(char value, TextRun style, int alignment)
        {
            if (_paragraphStarts is not null)
            {
                // A HTML block boundary, even empty, starts a paragraph at the boundary.
                if (_paragraphStarts.Count == 0) _paragraphStarts.Add((0, alignment));
                else if (_paragraphStarts[^1].Text == Length)
                    _paragraphStarts[^1] = (Length, alignment);
                if (value is '\n' or '\r' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029')
                {
                    if (_paragraphStarts.Count >= MaxHtmlLength)
                        throw new InvalidDataException("Rich text exceeds the paragraph limit.");
                    _paragraphStarts.Add((Length + 1, alignment));
                }
            }
            // Any change of style flushes the buffered text as a run before the new character is
            // buffered.
            if (_style != style) { Flush(); _style = style; }
            if (++Length > maxLength)
                throw new InvalidDataException("Rich text output exceeds the text limit.");
            _text.Append(value);
        }

        /// <summary>
        /// Removes a character from the buffer or trims the last run. It then drops a paragraph
        /// start that now lies past the end, such as one opened by the removed newline, but always
        /// keeps the first start.
        /// </summary>
        private void RemoveLast()
        {
            if (_text.Length > 0) _text.Length--;
            else if (_runs.Count > 0)
            {
                var run = _runs[^1];
                if (run.Text.Length == 1) _runs.RemoveAt(_runs.Count - 1);
                else _runs[^1] = run with { Text = run.Text[..^1] };
            }
            else return;
            Length--;
            if (_paragraphStarts is { Count: > 1 } && _paragraphStarts[^1].Text > Length)
                _paragraphStarts.RemoveAt(_paragraphStarts.Count - 1);
        }

        /// <summary>
        /// Text is merged into the previous run when the styles match apart from the text. This
        /// happens, for example, when differently styled buffered text was removed before it was
        /// flushed. Only a genuinely new run counts toward maxRuns.
        /// </summary>
        private void Flush()
        {
            if (_text.Length == 0 || _style is null) return;
            var run = _style with { Text = _text.ToString() };
            if (_runs.Count > 0 && _runs[^1] with { Text = run.Text } == run)
                _runs[^1] = _runs[^1] with { Text = _runs[^1].Text + run.Text };
            else
            {
                if (_runs.Count >= maxRuns)
                    throw new InvalidDataException("Rich text exceeds the run limit.");
                _runs.Add(run);
            }
            _text.Clear();
        }
    }
}
