/*
 * Rewrites an HTML document so that each element's styling sits in its own style attribute, after
 * applying the document's style elements and inline styles through a simplified cascade. Resolve
 * drives the work. CollectElements lists elements in document order. ParseRules, ParseDeclarations
 * and ParseSelector turn the style sheets into Rule records. RuleIndex narrows which rules each
 * element must test, Matches checks selectors from right to left, and Winner ranks competing
 * declarations for each property. Because parents come before children in the list, an element's
 * computed map can start as a copy of its parent's. One ResolutionState per call counts work
 * against a budget and logs each distinct warning once. Link and handler attributes and
 * script-like elements are then stripped, and the body markup is returned.
 */
using System.Globalization;
using System.Net;
using System.Text;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class JpresHtmlStyles
{
    /// <summary>
    /// Cap on the combined text length of all style elements. Resolve checks it cumulatively as it
    /// reaches each one.
    /// </summary>
    private const int MaxStyleChars = 1048576;
    /// <summary>
    /// Cap on stored rules. Each comma-separated selector that parses becomes its own rule.
    /// </summary>
    private const int MaxRules = 10000;
    /// <summary>
    /// Counts every comma-separated selector, including ones later rejected as unsupported, across
    /// all style elements in one call.
    /// </summary>
    private const int MaxSelectors = 20000;
    /// <summary>
    /// Cap on nodes visited by CollectElements. Text and comment nodes count toward it, not only
    /// elements.
    /// </summary>
    private const int MaxNodes = 40000;
    /// <summary>
    /// Budget of Spend calls shared by declaration parsing, candidate-rule checks and every
    /// recursive Matches step. It bounds the time spent on hostile selectors or markup.
    /// </summary>
    private const int MaxWork = 2000000;
    /// <summary>
    /// Doubles as the whitelist of supported properties, because ParseDeclarations drops any
    /// property that is not a key here. Every stored declaration therefore has a key in this map,
    /// so the indexer lookups for initial and unset values in Resolve cannot miss.
    /// </summary>
    private static readonly Dictionary<string, string> InitialValues = new(System.StringComparer.Ordinal)
    {
        ["font-size"] = "16px",
        ["font-family"] = "serif",
        ["font-weight"] = "400",
        ["font-style"] = "normal",
        ["color"] = "#000000",
        ["letter-spacing"] = "0px",
        ["vertical-align"] = "baseline",
        ["text-decoration"] = "none",
        ["text-decoration-line"] = "none",
        ["white-space"] = "normal",
        ["text-align"] = "left",
        ["list-style-type"] = "disc",
        ["list-style-position"] = "outside",
        ["display"] = "inline",
        ["padding"] = "0px",
        ["padding-top"] = "0px",
        ["padding-right"] = "0px",
        ["padding-bottom"] = "0px",
        ["padding-left"] = "0px",
        ["line-height"] = "normal",
        ["width"] = "auto",
        ["height"] = "auto",
        ["box-sizing"] = "content-box"
    };

    /// <summary>
    /// Returns the inner HTML of the body with resolved styles, or an empty string if there is no
    /// body. If computedBodyStyles is given, it is filled with the body's full computed map.
    /// isBlackBackground sets the body text colour: true gives white, false gives black, and null
    /// removes colour so it stays unset unless a declaration sets it. Any limit breach throws
    /// InvalidDataException.
    /// </summary>
    internal static string Resolve(
        string html,
        IImportDiagnostics log,
        int maxHtmlLength = 64 * 1024 * 1024,
        IDictionary<string, string>? computedBodyStyles = null,
        bool? isBlackBackground = null)
    {
        ArgumentNullException.ThrowIfNull(html); ArgumentNullException.ThrowIfNull(log); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxHtmlLength);
        // Checked before parsing, so oversized input is never handed to the parser.
        if (html.Length > maxHtmlLength) throw new InvalidDataException("JPRES HTML exceeds the input limit.");
        var state = new ResolutionState(log);
        using var document = new HtmlParser(new HtmlParserOptions { IsScripting = false }).ParseDocument(html);
        // Document order with parents first is required by the cascade loop below, which looks up
        // each parent's computed map.
        var nodes = CollectElements(document.DocumentElement);

        var rules = new List<Rule>();
        int css = 0;
        foreach (var node in nodes)
        {
            if (node.LocalName == "link")
                state.Warn("Внешние таблицы стилей не загружаются.");
            if (node.LocalName != "style")
                continue;
            string text = node.TextContent;
            // Checked arithmetic turns an overflowing running total into an exception instead of a
            // wrap past the limit.
            css = checked(css + text.Length);
            if (css > MaxStyleChars)
                throw new InvalidDataException("JPRES CSS exceeds the stylesheet limit.");
            string? media = node.GetAttribute("media");
            // Only a missing or blank media attribute, "all" or "screen" lets a sheet apply. A
            // media query such as "screen and (...)" does not match and the sheet is skipped.
            if (!string.IsNullOrWhiteSpace(media)
                && media.Trim().ToLowerInvariant() is not ("all" or "screen"))
            {
                state.Warn("Условная таблица стилей не применяется.");
                continue;
            }
            string? type = node.GetAttribute("type");
            if (!string.IsNullOrWhiteSpace(type)
                && !type.Trim().Equals("text/css", StringComparison.OrdinalIgnoreCase))
            {
                state.Warn("Таблица стилей с неподдерживаемым типом не применяется.");
                continue;
            }
            // Comments are removed first so that braces or quotes inside them cannot upset the
            // brace matching in ParseRules. Rule order keeps counting across style elements, so
            // later sheets win ties.
            ParseRules(RemoveComments(text), rules, state);
        }
        var index = new RuleIndex(rules);

        // computed holds each element's full inherited map. final holds only the declarations the
        // element resolved itself, serialized for its style attribute.
        var computed = new Dictionary<IElement, Dictionary<string, string>>();
        var final = new Dictionary<IElement, string>();
        foreach (var element in nodes)
        {
            // One winning declaration per property for this element, replaced whenever Select
            // finds a candidate ranked at least as high.
            var winners = new Dictionary<string, Winner>(System.StringComparer.Ordinal);
            foreach (var rule in index.Candidates(element))
            {
                state.Spend();
                // Matching starts at the last selector part, the subject that must be this
                // element.
                if (!Matches(element, rule.Selector, rule.Selector.Parts.Count - 1, state)) continue;
                foreach (var declaration in rule.Declarations) Select(winners, declaration, rule.Selector.Specificity, false, rule.Order);
            }
            // Inline declarations get the inline flag and the highest order. They beat every
            // non-important sheet rule, but an !important sheet rule still beats a non-important
            // inline one.
            foreach (var declaration in ParseDeclarations(
                element.GetAttribute("style") ?? string.Empty,
                state))
                Select(winners, declaration, default, true, int.MaxValue);

            // Only the root element lacks a computed parent, because parents precede children. It
            // starts from a fixed 16px serif black base.
            var parent = element.ParentElement is { } p && computed.TryGetValue(p, out var parentStyle)
                ? parentStyle
                : new Dictionary<string, string>(System.StringComparer.Ordinal)
                {
                    ["font-size"] = "16px", ["font-family"] = "serif", ["color"] = "#000000"
                };
            // A copy, so this element's changes never alter its parent's map.
            var style = new Dictionary<string, string>(parent, System.StringComparer.Ordinal);
            // The body's family and colour are forced here, before its own declarations are
            // applied, so rules targeting the body still override them.
            if (element.LocalName == "body")
            {
                style["font-family"] = "Arial";
                if (isBlackBackground is { } black)
                    style["color"] = black ? "#FFFFFF" : "#000000";
                else
                    style.Remove("color");
            }
            // These tag defaults go only into the computed map, not into own, so they reach
            // descendants but are not written to this element's style attribute.
            if (element.LocalName is "b" or "strong") style["font-weight"] = "700";
            if (element.LocalName is "i" or "em") style["font-style"] = "italic";

            var own = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // font-size is handled first so that em and percent values for letter-spacing, padding
            // and line-height below resolve against this element's new font size, not its
            // parent's.
            foreach (var pair in winners.OrderBy(pair => pair.Key == "font-size" ? 0 : 1))
            {
                string property = pair.Key;
                string value = pair.Value.Declaration.Value;
                // With no inherited colour, as under a body whose colour was removed, inherit or
                // unset colour is dropped so the colour stays unset rather than becoming the
                // initial black.
                if (property == "color" && !parent.ContainsKey("color")
                    && (value.Equals("inherit", StringComparison.OrdinalIgnoreCase)
                        || value.Equals("unset", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Because && binds tighter than ||, inherit always takes the parent value, while
                // unset does so only for inherited properties. Otherwise unset falls to the
                // initial value. For example, padding-left:unset becomes 0px, and inherit with no
                // parent value also falls back to the initial value.
                if (value.Equals("inherit", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("unset", StringComparison.OrdinalIgnoreCase) && IsInherited(property))
                    value = parent.GetValueOrDefault(property) ?? InitialValues[property];
                else if (value.Equals("initial", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("unset", StringComparison.OrdinalIgnoreCase))
                    value = InitialValues[property];
                // font-size em and percent values scale the parent size. For example, 1.5em under
                // 16px becomes 24px, and 12pt becomes 16px. "R" formatting keeps the double
                // round-trippable with an invariant decimal point.
                if (property == "font-size"
                    && TryLength(value, parent.GetValueOrDefault("font-size"), out double fontPixels))
                    value = fontPixels.ToString("R", CultureInfo.InvariantCulture) + "px";
                // Unlike font-size, letter-spacing em values use the element's own just-resolved
                // font size. For example, 0.1em at 20px gives 2px. "normal" fails TryLength and is
                // kept as is.
                if (property == "letter-spacing"
                    && TryLength(value, style.GetValueOrDefault("font-size"), out double spacingPixels))
                    value = spacingPixels.ToString("R", CultureInfo.InvariantCulture) + "px";
                if (property.StartsWith("padding-", StringComparison.Ordinal)
                    && TryLength(value, style.GetValueOrDefault("font-size"), out double paddingPixels))
                    value = paddingPixels.ToString("R", CultureInfo.InvariantCulture) + "px";
                // Unitless numbers such as 1.5 fail HasLengthUnit and stay as multipliers. Lengths
                // are turned into pixels, so 150% at 20px gives 30px.
                if (property == "line-height" && value != "normal"
                    && HasLengthUnit(value)
                    && TryLength(value, style.GetValueOrDefault("font-size"), out double linePixels))
                    value = linePixels.ToString("R", CultureInfo.InvariantCulture) + "px";
                own[property] = value;
                style[property] = value;
            }
            // The body always writes its font size, family, colour if present, and 10px on each
            // padding side unless its own declarations set them. Copying own back into style makes
            // those defaults part of the computed map returned to callers.
            if (element.LocalName == "body")
            {
                own.TryAdd("font-size", style["font-size"]);
                own.TryAdd("font-family", style["font-family"]);
                if (style.TryGetValue("color", out string? bodyColor))
                    own.TryAdd("color", bodyColor);
                foreach (string padding in new[] { "padding-top", "padding-right", "padding-bottom", "padding-left" })
                    own.TryAdd(padding, "10px");
                foreach (var pair in own) style[pair.Key] = pair.Value;
            }
            computed.Add(element, style);
            // Empty when the element resolved no declarations, in which case no style attribute is
            // set below.
            final.Add(element, string.Join(';', own.Select(pair => pair.Key + ":" + pair.Value)));
        }

        foreach (var element in nodes)
        {
            // Only a warning. An element that writes its own line-height differing from the body's
            // computed line-height is reported, and its style is kept unchanged.
            if (element.LocalName is not "html" and not "body" && final[element].Contains("line-height:", StringComparison.Ordinal)
                && document.Body is { } documentBody
                && computed[element].GetValueOrDefault("line-height") != computed[documentBody].GetValueOrDefault("line-height"))
                state.Warn("Различный line-height отдельных абзацев/вставок пока не воспроизводится в нативном тексте; исходный HTML сохраняется для обратного экспорта.");
            // Copied to an array because attributes are removed during the loop.
            foreach (var attr in element.Attributes.ToArray())
            {
                // class, id and style are removed silently, since matching is finished and style
                // is rewritten below. The other listed attributes, on* handlers and namespaced
                // href attributes are removed with a warning.
                if (attr.Name is "class" or "id" or "style" or "href" or "src" or "srcdoc"
                    or "srcset" or "poster" or "action" or "formaction"
                    || attr.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                    || attr.Name.EndsWith(":href", StringComparison.OrdinalIgnoreCase))
                {
                    if (attr.Name is not ("class" or "id" or "style"))
                        state.Warn("Ссылки, внешние ресурсы и обработчики HTML не переносятся в редактируемый текст.");
                    element.RemoveAttribute(attr.Name);
                }
            }
            // The old style attribute was removed above, so elements with no own declarations end
            // up with no style attribute at all.
            if (final[element].Length > 0) element.SetAttribute("style", final[element]);
        }
        // Runs after style emission and collects matches first, since removal changes the tree.
        // Style, title, link and noscript are dropped without a warning.
        foreach (var unsafeNode in nodes.Where(element => element.LocalName is "style" or "embed" or "title" or "script" or "iframe" or "object" or "link" or "template" or "noscript").ToArray())
        {
            if (unsafeNode.LocalName is "script" or "iframe" or "object" or "embed" or "template")
                state.Warn("Исполняемые и встроенные HTML-объекты не переносятся в редактируемый текст.");
            unsafeNode.Parent?.RemoveChild(unsafeNode);
        }
        string body = document.Body?.InnerHtml ?? string.Empty;
        // The body style wraps the content first and the html element's style wraps outside it, so
        // the outer div carries the root's declarations. The attribute value is HTML-encoded.
        body = Wrap(body, document.Body?.GetAttribute("style"));
        body = Wrap(body, document.DocumentElement?.GetAttribute("style"));
        // Checked again because rewritten styles and wrapping divs can make the result longer than
        // the input.
        if (body.Length > maxHtmlLength)
            throw new InvalidDataException("JPRES resolved HTML exceeds the input limit.");
        // The caller's dictionary is cleared and refilled only when a body exists. Otherwise it is
        // left untouched.
        if (computedBodyStyles is not null
            && document.Body is { } sourceBody
            && computed.TryGetValue(sourceBody, out var resolvedBodyStyles))
        {
            computedBodyStyles.Clear();
            foreach (var pair in resolvedBodyStyles)
                computedBodyStyles[pair.Key] = pair.Value;
        }
        return body;
    }
    /// <summary>
    /// Iterative pre-order walk over all nodes, keeping only elements. Children are pushed
    /// last-to-first so they pop in document order. Depth counts from the root and includes text
    /// nodes, and anything deeper than 64 or more than MaxNodes visits throws.
    /// </summary>
    private static List<IElement> CollectElements(IElement root)
    {
        var result = new List<IElement>();
        var stack = new Stack<(INode Node, int Depth)>();
        stack.Push((root, 0));
        int visited = 0;
        while (stack.TryPop(out var current))
        {
            if (++visited > MaxNodes || current.Depth > 64)
                throw new InvalidDataException("JPRES HTML exceeds the structure limit.");
            if (current.Node is IElement element) result.Add(element);
            for (int index = current.Node.ChildNodes.Length - 1; index >= 0; index--)
                stack.Push((current.Node.ChildNodes[index], current.Depth + 1));
        }
        return result;
    }

    /// <summary>
    /// A null or empty style leaves the markup unchanged.
    /// </summary>
    private static string Wrap(string body, string? style) =>
        string.IsNullOrEmpty(style) ? body : "<div style=\"" + WebUtility.HtmlEncode(style) + "\">" + body + "</div>";

    /// <summary>
    /// Properties outside the listed non-inherited set, such as text-align, white-space,
    /// line-height and the list-style properties, are treated as inherited.
    /// </summary>
    private static bool IsInherited(string property) =>
        property is not ("vertical-align" or "text-decoration" or "text-decoration-line" or "display"
            or "padding" or "width" or "height" or "box-sizing") && !property.StartsWith("padding-", StringComparison.Ordinal);

    /// <summary>
    /// Decides whether a line-height value is a length to convert. A value like "2rem" passes here
    /// but then fails TryLength, because stripping "em" leaves "2r".
    /// </summary>
    private static bool HasLengthUnit(string value) =>
        value.EndsWith("px", StringComparison.OrdinalIgnoreCase)
        || value.EndsWith("pt", StringComparison.OrdinalIgnoreCase)
        || value.EndsWith("em", StringComparison.OrdinalIgnoreCase)
        || value.EndsWith('%');

    /// <summary>
    /// Converts px, pt (times 4/3), em and percent values, or bare numbers taken as pixels, into
    /// pixels. em and percent need a parent length, which is parsed with no parent of its own. For
    /// example, "150%" with parent "20px" gives scale 20, then 0.2, then 150 × 0.2 = 30. Fails on
    /// unparseable or non-finite results.
    /// </summary>
    private static bool TryLength(string value, string? parent, out double pixels)
    {
        pixels = 0;
        double scale = 1;
        string number = value;
        if (value.EndsWith("em", StringComparison.OrdinalIgnoreCase) || value.EndsWith('%'))
        {
            if (parent is null || !TryLength(parent, null, out scale)) return false;
            if (value.EndsWith('%')) { scale /= 100; number = value[..^1]; }
            else number = value[..^2];
        }
        else if (value.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
        {
            scale = 4d / 3d; number = value[..^2];
        }
        else if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase)) number = value[..^2];
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            return false;
        pixels = parsed * scale;
        return double.IsFinite(pixels);
    }

    /// <summary>
    /// A candidate ranked equal to the current winner replaces it. Among equal ranks, the later
    /// declaration in the same rule therefore wins, as does an inline one over a sheet one.
    /// </summary>
    private static void Select(Dictionary<string, Winner> selected, Declaration declaration, Specificity specificity, bool inline, int order)
    {
        var candidate = new Winner(declaration, specificity, inline, order);
        if (!selected.TryGetValue(declaration.Property, out var previous) || candidate.CompareTo(previous) >= 0)
            selected[declaration.Property] = candidate;
    }

    /// <summary>
    /// Top-level scanner over a comment-free sheet. HTML comment markers are skipped, and text
    /// before ';' or '{' is taken as the selector. A ';' first marks a statement at-rule, which is
    /// skipped. Block bodies are brace-matched with quote awareness, so nested at-rule blocks are
    /// skipped whole. An unterminated rule stops parsing of the rest of the sheet.
    /// </summary>
    private static void ParseRules(string css, List<Rule> rules, ResolutionState state)
    {
        int index = 0;
        while (index < css.Length)
        {
            while (index < css.Length && char.IsWhiteSpace(css[index])) index++;
            if (index == css.Length) break;
            if (css.AsSpan(index).StartsWith("<!--"))
            {
                index += 4;
                continue;
            }
            if (css.AsSpan(index).StartsWith("-->"))
            {
                index += 3;
                continue;
            }
            int selectorStart = index;
            while (index < css.Length && css[index] is not ';' and not '{') index++;
            if (index == css.Length) { state.Warn("Незавершённое CSS-правило пропущено."); return; }
            string selector = css[selectorStart..index].Trim();
            // The index moves past the delimiter here, so the body starts just after '{'.
            if (css[index++] == ';') { state.Warn("CSS at-rule не применяется."); continue; }
            int bodyStart = index;
            int depth = 1;
            char quote = '\0';
            while (index < css.Length && depth > 0)
            {
                char ch = css[index++];
                // A backslash inside quotes skips the next character, so an escaped quote or brace
                // does not change state.
                if (ch == '\\' && quote != '\0' && index < css.Length) index++;
                else if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch is '"' or '\'') quote = ch;
                else if (ch == '{') depth++;
                else if (ch == '}') depth--;
            }
            // Running out of text with braces still open abandons this and any later rules.
            if (depth != 0) { state.Warn("Незавершённое CSS-правило пропущено."); return; }
            if (selector.StartsWith('@')) { state.Warn("CSS at-rule не применяется."); continue; }
            // index - 1 excludes the closing brace. All comma-separated selectors of the rule
            // share this declaration list.
            var declarations = ParseDeclarations(css[bodyStart..(index - 1)], state);
            foreach (string part in selector.Split(','))
            {
                state.SelectorCount++;
                if (state.SelectorCount > MaxSelectors) throw new InvalidDataException("JPRES CSS exceeds the selector limit.");
                var parsed = ParseSelector(part.Trim());
                if (parsed is null) { state.Warn("Неподдерживаемый CSS-селектор пропущен."); continue; }
                if (rules.Count >= MaxRules) throw new InvalidDataException("JPRES CSS exceeds the rule limit.");
                // Order is the rule's global position, used as the final tie-breaker in Winner.
                rules.Add(new Rule(parsed, declarations, rules.Count));
            }
        }
    }

    /// <summary>
    /// Splits on ';' outside quotes and parentheses, with a sentinel ';' at the end so the last
    /// declaration needs no terminator. Each declaration is checked against the property whitelist,
    /// safety filters and IsRepresentableValue. Invalid ones are skipped with a warning, and the
    /// padding shorthand is expanded into four sides. Comments are removed again because inline
    /// style attributes arrive here unprocessed.
    /// </summary>
    private static IReadOnlyList<Declaration> ParseDeclarations(string text, ResolutionState state)
    {
        text = RemoveComments(text);
        var declarations = new List<Declaration>();
        int start = 0;
        char quote = '\0';
        int function = 0;
        for (int index = 0; index <= text.Length; index++)
        {
            char ch = index < text.Length ? text[index] : ';';
            if (ch == '\\' && quote != '\0' && index + 1 < text.Length) index++;
            else if (quote != '\0') { if (ch == quote) quote = '\0'; }
            else if (ch is '"' or '\'') quote = ch;
            else
            {
                if (ch == '(') function++; else if (ch == ')') function--;
                // Unbalanced or more than eight nested parentheses drop the rest of the text,
                // keeping only the declarations already accepted.
                if (function < 0 || function > 8) { state.Warn("Некорректное CSS-значение пропущено."); return declarations; }
                if (ch == ';' && function == 0)
                {
                    string one = text[start..index].Trim(); start = index + 1;
                    if (one.Length == 0) continue;
                    state.Spend();
                    // Checked both before and after adding, because the padding shorthand adds
                    // four declarations at once.
                    if (declarations.Count >= 128) throw new InvalidDataException("JPRES CSS exceeds the declaration limit.");
                    int separator = one.IndexOf(':');
                    if (separator <= 0) { state.Warn("Некорректная CSS-декларация пропущена."); continue; }
                    string property = one[..separator].Trim().ToLowerInvariant();
                    string value = one[(separator + 1)..].Trim();
                    if (!InitialValues.ContainsKey(property)) { state.Warn("Неподдерживаемые CSS-свойства пропущены."); continue; }
                    // The last '!' followed only by "important" marks the flag. For example, "red
                    // ! important" becomes "red" with the flag set. Any other '!' stays and is
                    // then rejected by the filter below.
                    int important = value.LastIndexOf('!');
                    bool flag = important >= 0 && value[(important + 1)..].Trim().Equals("important", StringComparison.OrdinalIgnoreCase);
                    if (flag) value = value[..important].TrimEnd();
                    // Values that are empty, longer than 1024, contain markup, brace, escape or at
                    // characters, url() or expression(), or control characters are rejected.
                    if (value.Length is > 1024 or 0
                        || value.IndexOfAny(['\\', '<', '>', '{', '}', ';', '@', '!']) >= 0
                        || value.Contains("url(", StringComparison.OrdinalIgnoreCase)
                        || value.Contains("expression(", StringComparison.OrdinalIgnoreCase)
                        || value.Any(char.IsControl))
                    { state.Warn("Небезопасное или непредставимое CSS-значение пропущено."); continue; }
                    if (!IsRepresentableValue(property, value))
                    {
                        state.Warn("Неподдерживаемые CSS-значения пропущены.");
                        continue;
                    }
                    // Follows CSS shorthand order top, right, bottom, left. For example, "1px 2px
                    // 3px" gives top 1px, right 2px, bottom 3px and left 2px. IsRepresentableValue
                    // has already ensured one to four entries.
                    if (property == "padding")
                    {
                        var sides = value.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries);
                        declarations.Add(new Declaration("padding-top", sides[0], flag));
                        declarations.Add(new Declaration("padding-right", sides.Length > 1 ? sides[1] : sides[0], flag));
                        declarations.Add(new Declaration("padding-bottom", sides.Length > 2 ? sides[2] : sides[0], flag));
                        declarations.Add(new Declaration("padding-left", sides.Length > 3 ? sides[3] : sides.Length > 1 ? sides[1] : sides[0], flag));
                    }
                    else declarations.Add(new Declaration(property, value, flag));
                    if (declarations.Count > 128) throw new InvalidDataException("JPRES CSS exceeds the declaration limit.");
                }
            }
        }
        // An unclosed quote also hides the sentinel ';', so the final declaration is dropped.
        if (quote != '\0' || function != 0)
            state.Warn("Незавершённая CSS-декларация пропущена.");
        return declarations;
    }

    /// <summary>
    /// Keywords inherit, initial and unset pass for any property. Other values must fit a narrow
    /// set per property. Lengths are checked against a 16px base, and percent is refused for
    /// letter-spacing, vertical-align and padding. Colours pass through
    /// ImportedSceneMapper.TryParseCssColor or as 4- or 8-digit hex. display accepts only inline,
    /// and box-sizing only border-box.
    /// </summary>
    private static bool IsRepresentableValue(string property, string value)
    {
        string lower = value.ToLowerInvariant();
        if (lower is "inherit" or "initial" or "unset") return true;
        return property switch
        {
            "font-size" => TryLength(value, "16px", out double size) && size is > 0 and <= 10000,
            "font-family" => value.Length <= 256 && !value.Contains('(') && !value.Contains(')'),
            "font-weight" => lower is "normal" or "bold"
                || int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight) && weight is >= 100 and <= 900,
            "font-style" => lower is "normal" or "italic" or "oblique",
            "color" => ImportedSceneMapper.TryParseCssColor(value, out _)
                || value.StartsWith('#') && (value.Length is 5 or 9)
                    && uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _),
            "letter-spacing" => lower == "normal" || !value.EndsWith('%') && TryLength(value, "16px", out _),
            "vertical-align" => lower == "baseline" || !value.EndsWith('%') && TryLength(value, "16px", out _),
            "text-align" => lower is "left" or "center" or "right" or "justify" or "start" or "end",
            "text-decoration" or "text-decoration-line" => lower == "none"
                || lower.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries).All(token => token is "underline" or "line-through"),
            "white-space" => lower is "normal" or "pre" or "pre-wrap" or "pre-line" or "break-spaces" or "nowrap",
            "display" => lower == "inline",
            "list-style-type" => lower is "disc" or "circle" or "square" or "decimal" or "none",
            "list-style-position" => lower is "inside" or "outside",
            "line-height" => lower == "normal" || TryLength(value, "16px", out double line) && line > 0,
            "padding" => value.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries) is { Length: >= 1 and <= 4 } items
                && items.All(item => !item.EndsWith('%') && TryLength(item, "16px", out double side) && side >= 0),
            "padding-top" or "padding-bottom" or "padding-right" or "padding-left" =>
                !value.EndsWith('%') && TryLength(value, "16px", out double paddingSide) && paddingSide >= 0,
            "width" or "height" => lower is "100%" or "auto",
            "box-sizing" => lower == "border-box",
            _ => false
        };
    }

    private static string RemoveComments(string text)
    {
        var result = new StringBuilder(text.Length);
        char quote = '\0';
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (ch == '\\' && quote != '\0' && index + 1 < text.Length)
                result.Append(ch).Append(text[++index]);
            else if (quote != '\0')
            {
                result.Append(ch);
                if (ch == quote) quote = '\0';
            }
            else if (ch is '"' or '\'') { quote = ch; result.Append(ch); }
            else if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
            {
                int end = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
                if (end < 0) break;
                index = end + 1;
                result.Append(' ');
            }
            else result.Append(ch);
        }
        return result.ToString();
    }

    /// <summary>
    /// Accepts only type, universal, #id and .class parts joined by whitespace or '&gt;'.
    /// Attributes, pseudo-classes, + and ~ make it return null. Specificity counts ids, classes and
    /// tags across all parts, and '*' counts nothing. For example, "div &gt; p.note" gives parts
    /// [div] and [p.note, child], with specificity (0, 1, 2).
    /// </summary>
    private static Selector? ParseSelector(string text)
    {
        if (text.Length is > 1024 or 0) return null;
        const int limit = 32;
        var parts = new List<SelectorPart>();
        int index = 0, ids = 0, classes = 0, tags = 0;
        bool child = false;
        while (index < text.Length)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index == text.Length) break;
            if (text[index] == '>')
            {
                // A leading '>' or two '>' in a row is rejected.
                if (parts.Count == 0 || child) return null;
                child = true;
                index++;
                continue;
            }
            string? tag = null;
            var identifiers = new List<(bool, string)>();
            if (text[index] == '*') index++;
            else if (IsIdentifier(text[index]))
            {
                int start = index++;
                while (index < text.Length && IsIdentifier(text[index])) index++;
                tag = text[start..index];
                tags++;
            }
            while (index < text.Length && text[index] is '#' or '.')
            {
                bool id = text[index++] == '#';
                int start = index;
                while (index < text.Length && IsIdentifier(text[index])) index++;
                if (start == index) return null;
                identifiers.Add((id, text[start..index]));
                if (id) ids++; else classes++;
            }
            // A part with no tag and no identifiers is valid only if it was a '*', which is why
            // the preceding character is checked.
            if (tag is null && identifiers.Count == 0 && (index == 0 || text[index - 1] != '*')) return null;
            // Each part must end at whitespace, '>' or the end of the text. Anything else, such as
            // ':' or '[', makes the selector unsupported.
            if (index < text.Length && !char.IsWhiteSpace(text[index]) && text[index] != '>') return null;
            // Child marks how this part relates to the part before it.
            parts.Add(new SelectorPart(tag, identifiers, child)); if (parts.Count > limit) return null;
            child = false;
        }
        // A trailing '>' leaves child set and is rejected.
        return parts.Count is > 0 and <= limit && !child ? new Selector(parts, new Specificity(ids, classes, tags)) : null;
    }

    /// <summary>
    /// Unicode letters and digits count, and CSS escapes are not supported.
    /// </summary>
    private static bool IsIdentifier(char value) => char.IsLetterOrDigit(value) || value is '-' or '_';

    /// <summary>
    /// Tests part index against element, then walks left. Tags compare case-insensitively, while
    /// ids and classes compare exactly. A child combinator checks only the direct parent, while a
    /// descendant combinator retries against every ancestor. That can multiply calls, so every call
    /// spends from the work budget.
    /// </summary>
    private static bool Matches(IElement? element, Selector selector, int index, ResolutionState state)
    {
        state.Spend();
        if (element is null) return false;
        var part = selector.Parts[index];
        if (part.Tag is not null && !part.Tag.Equals(element.LocalName, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var (id, value) in part.Identifiers)
            if (id ? !value.Equals(element.Id, StringComparison.Ordinal) : !element.ClassList.Contains(value)) return false;
        if (index == 0) return true;
        if (part.Child) return Matches(element.ParentElement, selector, index - 1, state);
        for (var ancestor = element.ParentElement; ancestor is not null; ancestor = ancestor.ParentElement)
            if (Matches(ancestor, selector, index - 1, state)) return true;
        return false;
    }

    /// <summary>
    /// Ordered lexicographically: ids first, then classes, then tags.
    /// </summary>
    private readonly record struct Specificity(int Ids, int Classes, int Tags) : IComparable<Specificity>
    {
        public int CompareTo(Specificity other)
        {
            int result = Ids.CompareTo(other.Ids);
            if (result != 0) return result;
            result = Classes.CompareTo(other.Classes);
            return result != 0 ? result : Tags.CompareTo(other.Tags);
        }
    }

    private sealed record Declaration(string Property, string Value, bool Important);
    private sealed record SelectorPart(string? Tag, IReadOnlyList<(bool Id, string Value)> Identifiers, bool Child);
    private sealed record Selector(IReadOnlyList<SelectorPart> Parts, Specificity Specificity);
    private sealed record Rule(Selector Selector, IReadOnlyList<Declaration> Declarations, int Order);

    /// <summary>
    /// Files each rule under one key taken from its subject part: its first id, otherwise its first
    /// class, otherwise its tag, otherwise the universal list. A matching element must carry that
    /// key, so Candidates yields every rule that could match plus some that may not, each at most
    /// once per key hit.
    /// </summary>
    private sealed class RuleIndex
    {
        private readonly Dictionary<string, List<Rule>> _ids = new(System.StringComparer.Ordinal);
        private readonly Dictionary<string, List<Rule>> _classes = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive to agree with the tag comparison in Matches.
        /// </summary>
        private readonly Dictionary<string, List<Rule>> _tags = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly List<Rule> _universal = new();

        internal RuleIndex(IEnumerable<Rule> rules)
        {
            foreach (var rule in rules)
            {
                var subject = rule.Selector.Parts[^1];
                // The default tuple has a null Value, which is how "no id part" is detected.
                var identifier = subject.Identifiers.FirstOrDefault(identifier => identifier.Id);
                if (identifier.Value is not null) Add(_ids, identifier.Value, rule);
                else if (subject.Identifiers.Count > 0) Add(_classes, subject.Identifiers[0].Value, rule);
                else if (subject.Tag is not null) Add(_tags, subject.Tag, rule);
                else _universal.Add(rule);
            }
        }

        private static void Add(Dictionary<string, List<Rule>> index, string key, Rule rule)
        {
            if (!index.TryGetValue(key, out var rules))
                index.Add(key, rules = new List<Rule>());
            rules.Add(rule);
        }

        /// <summary>
        /// Yield order does not matter, because Winner ranks by Order rather than by arrival.
        /// </summary>
        internal IEnumerable<Rule> Candidates(IElement element)
        {
            foreach (var rule in _universal) yield return rule;
            if (element.Id is { } id && _ids.TryGetValue(id, out var exact))
                foreach (var rule in exact) yield return rule;
            foreach (string className in element.ClassList)
                if (_classes.TryGetValue(className, out var named))
                    foreach (var rule in named) yield return rule;
            if (_tags.TryGetValue(element.LocalName, out var tagged))
                foreach (var rule in tagged) yield return rule;
        }
    }

    /// <summary>
    /// Ranks declarations by !important, then inline, then specificity, then source order. Since
    /// false sorts before true, the important or inline side ranks higher.
    /// </summary>
    private sealed record Winner(Declaration Declaration, Specificity Specificity, bool Inline, int Order)
        : IComparable<Winner>
    {
        public int CompareTo(Winner? other)
        {
            if (other is null) return 1;
            int result = Declaration.Important.CompareTo(other.Declaration.Important); if (result != 0) return result;
            result = Inline.CompareTo(other.Inline); if (result != 0) return result;
            result = Specificity.CompareTo(other.Specificity); return result != 0 ? result : Order.CompareTo(other.Order);
        }
    }

    /// <summary>
    /// Created once per Resolve call, so the work budget, selector count and warning set span all
    /// style elements and all elements.
    /// </summary>
    private sealed class ResolutionState
    {
        private readonly IImportDiagnostics _log;
        private int _work;
        private readonly HashSet<string> _warnings;
        public ResolutionState(IImportDiagnostics log)
        {
            _log = log;
            _warnings = new HashSet<string>(System.StringComparer.Ordinal);
        }
        internal int SelectorCount { get; set; }
        internal void Spend() { if (++_work > MaxWork) throw new InvalidDataException("JPRES CSS exceeds the processing limit."); }
        /// <summary>
        /// Identical messages are logged only once per call, however often they occur.
        /// </summary>
        internal void Warn(string message) { if (_warnings.Add(message)) _log.LogWarning("JPRES CSS: {0}", message); }
    }
}
