using System.Text;
using SkiaSharp;
using CallaVia.Studio.Ai.Generation;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// Lays the study materials out as one A4 PDF — plain documentation, metered
/// text over a pale page, not graphic-interface chrome. It sits beside the exporter
/// rather than inside the generation code, so the engine does not pull in SkiaSharp.
///
/// Each material is laid out from its own Markdown: headings, bullets and running
/// paragraphs, in document order.
///
/// One shared <see cref="SKDocument"/> holds every page, so pagination is continuous
/// across the whole package. Text baselines are placed on the shared <c>Y</c> cursor
/// directly — the one thing that has to stay coordinated is the cursor itself, which
/// every block shares.
///
/// The renderer owns its two typefaces, which makes it disposable: create the instance,
/// call <see cref="Render"/> as many times as exports are wanted, then dispose.
/// </summary>
public sealed class StudyMaterialsPdfRenderer : IDisposable
{
    // The palette: dark ink, a muted grey, one accent, and a pale, near-white ground.
    private static readonly SKColor Ink = new(0x0B, 0x0B, 0x0F);
    /// <summary>
    /// Channels are listed red, green, blue. Alpha defaults to opaque, so text never blends with
    /// the page ground.
    /// </summary>
    private static readonly SKColor Muted = new(0x57, 0x57, 0x5F);
    private static readonly SKColor Accent = new(0x55, 0x46, 0xE8);
    private static readonly SKColor PageBg = new(0xFB, 0xFB, 0xF9);

    // A4 at 72 dpi, and a 54pt margin on all sides — a generous page, not a printout.
    private const float PageWidth = 595f;
    /// <summary>
    /// The layout and the footer both assume this fixed height. The cursor stops 54pt above the
    /// bottom edge, and the footer starts 40pt above it.
    /// </summary>
    private const float PageHeight = 842f;
    private const float Margin = 54f;

    // Space Grotesk for display type and Inter for body, so the PDF reads as part of
    // the one product rather than a plain printout.

    private readonly SKTypeface _display;
    private readonly SKTypeface _body;

    /// <summary>
    /// Loads the two typefaces from the app's bundled <c>Assets/Fonts</c>, falling
    /// back to whatever the desktop offers — so a font file missing from a build
    /// degrades the artwork instead of failing the export.
    /// </summary>
    public StudyMaterialsPdfRenderer()
        : this(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts"))
    {
    }

    /// <summary>Loads the two typefaces from an explicit font directory.</summary>
    public StudyMaterialsPdfRenderer(string fontsDirectory)
    {
        // Each typeface falls through three steps: the bundled file, then the named family, then
        // Segoe UI, then the default typeface. The field is never null, so Dispose and Layout can
        // use it without a null check.
        _display = ResolveTypeface(fontsDirectory, "SpaceGrotesk-Bold.ttf", "Space Grotesk", SKFontStyle.Bold)
            ?? SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
            ?? SKTypeface.Default;
        _body = ResolveTypeface(fontsDirectory, "Inter-Regular.ttf", "Inter", SKFontStyle.Normal)
            ?? SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
            ?? SKTypeface.Default;
    }

    /// <summary>
    /// Renders <paramref name="materials"/> as one PDF — a cover page, then each
    /// material in the order given — and returns the document's bytes.
    /// </summary>
    public byte[] Render(IReadOnlyList<StudyMaterial> materials, string? deckTitle)
    {
        ArgumentNullException.ThrowIfNull(materials);

        using MemoryStream stream = new();
        using (SKDocument document = SKDocument.CreatePdf(stream))
        {
            // Each Render gets its own Layout. The fonts and paint it creates die with it, while
            // the typefaces stay with the renderer across calls.
            Layout layout = new(document, _display, _body);
            try
            {
                layout.Cover(deckTitle, materials);

                foreach (StudyMaterial material in materials)
                {
                    layout.Material(material);
                }
            }
            finally
            {
                // Finish runs even if a material throws, so the open page is ended and the cached
                // fonts and paint are released before the document is disposed.
                layout.Finish();
            }
            // Close must run before the stream is read. Until then, the PDF's trailing structures
            // are not flushed, and ToArray would return an incomplete file.
            document.Close();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The bundled file if it is there, otherwise whatever <paramref name="familyName"/>
    /// resolves to — which may be <c>null</c>; the caller keeps the desktop fallback chain.
    /// </summary>
    private static SKTypeface? ResolveTypeface(
        string dir, string fileName, string familyName, SKFontStyle style)
    {
        string file = Path.Combine(dir, fileName);
        if (File.Exists(file))
        {
            // FromFile can return null for an unreadable or invalid file. In that case, the code
            // falls back to the family lookup instead of failing.
            SKTypeface? typeface = SKTypeface.FromFile(file);
            if (typeface is not null)
            {
                return typeface;
            }
        }
        return SKTypeface.FromFamilyName(familyName, style);
    }

    /// <summary>Releases the renderer's typefaces.</summary>
    public void Dispose()
    {
        // Disposing here invalidates any Layout still holding these faces, so Render must not run
        // concurrently with Dispose or after it.
        _display.Dispose();
        _body.Dispose();
    }

    // ----------------------------------------------------------------- layout

    /// <summary>
    /// One document being laid out: the shared <see cref="SKDocument"/>, the current
    /// page canvas, and the single <c>Y</c> cursor every block cooperates on.
    /// </summary>
    private sealed class Layout
    {
        // Text may run to this depth before a new page starts — the rest of the band is
        // the footer's.
        private const float Bottom = PageHeight - 54f;

        private readonly SKDocument _doc;
        private readonly SKTypeface _display;
        private readonly SKTypeface _body;
        private readonly SKPaint _paint = new() { IsAntialias = true };

        private SKCanvas? _canvas;
        private float _y;
        /// <summary>
        /// Fonts are keyed by size in tenths of a point, so 10.5f maps to 105. Sizes that differ by
        /// less than 0.1 share one font, and fonts are created at the first size seen.
        /// </summary>
        private readonly Dictionary<(SKTypeface Face, int SizeOneDp, bool Bold), SKFont> _fonts = new();

        public Layout(SKDocument doc, SKTypeface display, SKTypeface body)
        {
            _doc = doc;
            _display = display;
            _body = body;
        }

        /// <summary>
        /// Page 1: the heading, the deck title if there is one, and the list of the
        /// materials that follow.
        /// </summary>
        public void Cover(string? deckTitle, IReadOnlyList<StudyMaterial> materials)
        {
            StartPage();
            SKCanvas c = _canvas!;

            // The cover uses absolute positions on its fresh page, not EnsureSpace, so the accent
            // bar always sits 150pt from the top.
            _y = 150f;
            c.DrawRect(new SKRect(Margin, _y, Margin + 64f, _y + 6f), Fill(Accent));
            _y += 36f;

            Line("МЕТОДИЧЕСКИЕ МАТЕРИАЛЫ", _display, 11f, Muted);
            _y += 8f;
            Line("Учебные материалы", _display, 34f, Ink);

            if (!string.IsNullOrWhiteSpace(deckTitle))
            {
                _y += 6f;
                Flow(deckTitle, _display, 16f, Accent, Margin, embolden: true);
            }

            _y += 30f;
            Line("Состав", _display, 12f, Ink);
            _y += 4f;

            foreach (StudyMaterial material in materials)
            {
                // A long material list paginates through Flow, so the cover can spill onto further
                // pages before the first material starts.
                Flow("— " + material.TitleRu, _body, 11f, Muted, Margin);
            }
        }

        /// <summary>One material, starting on a fresh page of its own.</summary>
        public void Material(StudyMaterial material)
        {
            StartPage();
            RenderMarkdown(material.Markdown, material.TitleRu);
        }

        /// <summary>Ends the last page and releases the cached fonts and the paint.</summary>
        public void Finish()
        {
            EndPage();
            foreach (SKFont font in _fonts.Values)
            {
                font.Dispose();
            }
            _paint.Dispose();
        }

        /// <summary>
        /// Renders one material's own Markdown, in document order — headings,
        /// bullets and running text.
        /// Lines accumulate into one running paragraph until a blank line, a heading
        /// or a bullet ends it.
        /// </summary>
        /// <remarks>
        /// Page overflow mid-material is handled inside
        /// <see cref="EnsureSpace"/>, which starts a fresh
        /// page and resets the cursor before the next line is drawn — a
        /// material that cannot fit on one page simply continues on the next.
        /// </remarks>
        private void RenderMarkdown(string markdown, string fallbackTitle)
        {
            // Normalising CRLF first means no line keeps a stray '\r'. That '\r' would otherwise
            // defeat the heading and blank-line checks.
            string[] lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

            // A material whose Markdown carries no heading of its own gets its title
            // set as the main one, rather than there being no anchor at all.
            bool hasHeading = false;
            foreach (string line in lines)
            {
                // Only a level-1 heading counts here. A material with just ## headings still gets
                // the fallback title on top.
                if (TryHeading(line.TrimEnd(), out int level, out _) && level == 1)
                {
                    hasHeading = true;
                    break;
                }
            }
            if (!hasHeading)
            {
                Heading1(fallbackTitle);
            }

            System.Text.StringBuilder para = new();
            void FlushPara()
            {
                if (para.Length > 0)
                {
                    Flow(para.ToString(), _body, 10.5f, Ink, Margin, spaceAfter: 6f);
                    para.Clear();
                }
            }

            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                // Whitespace-only lines count as blank, so they end a paragraph just as an empty
                // line does.
                if (line.Trim().Length == 0)
                {
                    FlushPara();
                    continue;
                }

                if (TryHeading(line, out int headingLevel, out string hText))
                {
                    FlushPara();
                    if (headingLevel == 1)
                    {
                        Heading1(hText);
                    }
                    else if (headingLevel == 2)
                    {
                        Heading(hText, 15f, 14f, 5f);
                    }
                    else
                    {
                        Heading(hText, 12f, 10f, 4f);
                    }
                    continue;
                }

                if (TryBullet(line, out string bText))
                {
                    FlushPara();
                    Bullet(bText);
                    continue;
                }

                if (para.Length > 0)
                {
                    para.Append(' ');
                }
                // Soft-wrapped source lines join with single spaces into one paragraph, matching
                // Markdown's rendering of consecutive lines.
                para.Append(line.Trim());
            }
            FlushPara();
        }

        /// <summary>A level-1 heading, with an accent rule beneath it.</summary>
        private void Heading1(string text)
        {
            // This reserves room for the heading plus its rule, so a title is not left stranded at
            // the bottom of a page with its text on the next.
            EnsureSpace(46f);
            _y += 6f;
            Flow(text, _display, 24f, Ink, Margin, embolden: true, spaceAfter: 4f);
            _canvas!.DrawRect(new SKRect(Margin, _y, Margin + 48f, _y + 4f), Fill(Accent));
            _y += 18f;
        }

        private void Heading(string text, float size, float spaceBefore, float spaceAfter)
        {
            EnsureSpace(size + spaceBefore + spaceAfter);
            _y += spaceBefore;
            Flow(
                text,
                face: _display,
                size,
                color: Ink,
                left: Margin,
                embolden: true,
                spaceAfter: spaceAfter);
        }

        private void Bullet(string text)
        {
            // This value approximates one wrapped 10.5pt body line, so the bullet glyph and the
            // first line of its text land on the same page.
            EnsureSpace(14.7f); // one body-text line
            SKCanvas canvas = _canvas!;
            // The bullet is drawn at the current baseline before Flow runs. Flow's own EnsureSpace
            // must then not start a new page, which the reservation above ensures.
            canvas.DrawText("•", Margin + 2f, _y, SKTextAlign.Left, Font(_body, 10.5f, false), Fill(Accent));
            Flow(text, _body, 10.5f, Ink, Margin + 16f, spaceAfter: 3f);
        }

        // ---------------------------------------------------------------- text

        /// <summary>
        /// Lays <paramref name="text"/> out as flowing, word-wrapped lines at the left
        /// margin, breaking onto a new page mid-run whenever a line reaches the
        /// footer band — so a long material keeps paginating instead of being clipped.
        /// </summary>
        /// <remarks>
        /// Wrapping and emphasis: <b>bold</b> runs are drawn bold; single asterisks are
        /// not interpreted, so a text that reaches here keeps them. A run that still
        /// forms a single word longer than the whole text band is broken mid-word
        /// instead of left to overflow.
        /// </remarks>
        private void Flow(
            string text,
            SKTypeface face,
            float size,
            SKColor color,
            float left,
            bool embolden = false,
            float spaceAfter = 0f)
        {
            List<(string Word, bool Bold)> words = Tokenize(text, embolden);
            if (words.Count == 0)
            {
                return;
            }

            SKFont metrics = Font(face, size, false);
            // Line height is the font's recommended spacing plus 18%. For a size whose spacing is
            // 12.5pt, this gives 14.75pt per line.
            float lineHeight = metrics.Spacing * 1.18f;
            float spaceWidth = metrics.MeasureText(" ");

            float maxRight = PageWidth - Margin;
            // The first line's space is checked before drawing, so a new page is never started
            // after a word has been placed.
            EnsureSpace(lineHeight);

            float cursorX = left;
            bool lineEmpty = true;

            foreach ((string word, bool bold) in words)
            {
                SKFont wordFont = Font(face, size, bold);
                float width = wordFont.MeasureText(word);

                // A single word wider than the whole text band would otherwise run off
                // the right margin no matter how many lines it took — break it mid-word.
                if (width > maxRight - left)
                {
                    if (!lineEmpty)
                    {
                        // The over-wide word starts on a fresh line, not after words already drawn
                        // on the current one.
                        _y += lineHeight;
                        EnsureSpace(lineHeight);
                        lineEmpty = true;
                    }
                    cursorX = DrawBrokenWord(word, wordFont, color, left, maxRight, lineHeight);
                    lineEmpty = false;
                    continue;
                }

                // The fit test uses the non-bold space width even for bold words. A line that is
                // empty always takes its word, so the loop always advances.
                if (!lineEmpty && cursorX + spaceWidth + width > maxRight)
                {
                    _y += lineHeight;
                    EnsureSpace(lineHeight);
                    cursorX = left;
                    lineEmpty = true;
                }

                if (!lineEmpty)
                {
                    cursorX += spaceWidth;
                }

                _canvas!.DrawText(word, cursorX, _y, SKTextAlign.Left, wordFont, Fill(color));
                cursorX += width;
                lineEmpty = false;
            }

            // The cursor advances past the last line even when it was partly filled, so the next
            // block starts below it.
            _y += lineHeight + spaceAfter;
        }

        /// <summary>
        /// Draws one over-wide <c>word</c> as several line-height-advanced chunks, each
        /// as the widest run of characters that still fits between <c>left</c> and
        /// <c>maxRight</c>; returns the right edge of the last chunk drawn, so the
        /// caller can resume the flowing line right after the broken word. Never called
        /// with a word that already fits on its own.
        /// </summary>
        private float DrawBrokenWord(
            string word, SKFont font, SKColor color, float left, float maxRight, float lineHeight)
        {
            int index = 0;
            float cursorX = left;
            while (index < word.Length)
            {
                // At least one character is always taken, so a glyph wider than the band is still
                // drawn and the loop always ends.
                int take = 1;
                while (index + take < word.Length
                    && left + font.MeasureText(word.AsSpan(index, take + 1)) <= maxRight)
                {
                    take++;
                }
                string chunk = word.Substring(index, take);
                _canvas!.DrawText(chunk, left, _y, SKTextAlign.Left, font, Fill(color));
                cursorX = left + font.MeasureText(chunk);
                index += take;

                if (index < word.Length)
                {
                    _y += lineHeight;
                    EnsureSpace(lineHeight);
                }
            }
            return cursorX;
        }

        /// <summary>One unwrapped line.</summary>
        private void Line(string text, SKTypeface face, float size, SKColor color)
        {
            SKFont font = Font(face, size, false);
            EnsureSpace(font.Spacing);
            // Line treats _y as the top of the text and draws the baseline at _y + size. Flow, by
            // contrast, treats _y as the baseline itself.
            _canvas!.DrawText(text, Margin, _y + size, SKTextAlign.Left, font, Fill(color));
            _y += font.Spacing * 1.1f;
        }

        /// <summary>
        /// Splits <c>text</c> into words, each flagged bold where a <c>**…**</c> run
        /// encloses it — or everywhere when <paramref name="emboldenAll"/> is set (a
        /// heading's own <c>**…**</c> markers, already stripped, still arrive bold).
        /// <c>*italic*</c> is not interpreted here, so such a text keeps its asterisks.
        /// </summary>
        private static List<(string Word, bool Bold)> Tokenize(string text, bool emboldenAll)
        {
            List<(string, bool)> chunks = new();

            string[] parts = text.Split("**", StringSplitOptions.None);
            for (int p = 0; p < parts.Length; p++)
            {
                if (parts[p].Length == 0)
                {
                    continue;
                }

                // Splitting on "**" makes odd-indexed parts the text between markers. An unpaired
                // "**" therefore bolds everything after it.
                bool bold = emboldenAll || (p % 2) == 1;
                foreach (string word in parts[p].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    chunks.Add((word, bold));
                }
            }

            return chunks;
        }

        /// <summary>Returns true when <paramref name="line"/> opens with <c>#</c>, <c>##</c> or <c>###</c> followed by a space.</summary>
        private static bool TryHeading(string line, out int level, out string text)
        {
            level = 0;
            text = string.Empty;

            int hashes = 0;
            while (hashes < line.Length && line[hashes] == '#')
            {
                hashes++;
            }
            // A '#' run must be followed by a space. "####" and "#title" both stay plain paragraph
            // text.
            if (hashes < 1 || hashes > 3 || hashes >= line.Length || line[hashes] != ' ')
            {
                return false;
            }

            level = hashes;
            // Bold markers are dropped from headings because headings are emboldened whole anyway.
            text = line[(hashes + 1)..].Replace("**", string.Empty, StringComparison.Ordinal).Trim();
            return text.Length > 0;
        }

        /// <summary>Returns true when <paramref name="line"/> is a <c>- item</c> or <c>* item</c> bullet.</summary>
        private static bool TryBullet(string line, out string text)
        {
            text = string.Empty;
            string t = line.TrimStart();
            // The leading indent is ignored, so nested bullets render flat at one level.
            if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal))
            {
                text = t[2..].Trim();
                return text.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// The cached face for <paramref name="face"/> at <paramref name="size"/>,
        /// synthetically emboldened where <paramref name="bold"/> is set.
        /// </summary>
        private SKFont Font(SKTypeface face, float size, bool bold)
        {
            var key = (face, (int)(size * 10f), bold);
            if (!_fonts.TryGetValue(key, out SKFont? font))
            {
                font = new SKFont(face, size) { Embolden = bold, Subpixel = true };
                _fonts[key] = font;
            }
            return font;
        }

        private SKPaint Fill(SKColor color)
        {
            _paint.Color = color;
            _paint.Style = SKPaintStyle.Fill;
            return _paint;
        }

        private void EnsureSpace(float needed)
        {
            // A null canvas means no page is open yet, or the last one was ended, so the first
            // drawing call always opens a page.
            if (_canvas is null || _y + needed > Bottom)
            {
                StartPage();
            }
        }

        /// <summary>
        /// Begins a fresh A4 page at the top margin. The pale ground is filled
        /// explicitly, so the page never shows through as transparent.
        /// </summary>
        private void StartPage()
        {
            EndPage();
            _canvas = _doc.BeginPage(PageWidth, PageHeight);
            _canvas.Clear(PageBg);

            float footerTop = PageHeight - 40f;

            // A hairline above a quiet wordmark, so every page reads as part of one
            // document rather than an interruption.
            _canvas.DrawRect(new SKRect(Margin, footerTop, PageWidth - Margin, footerTop + 1f), Fill(Muted));
            SKFont footerFont = Font(_body, 8f, false);
            _canvas.DrawText(
                "CallaVia Studio · Учебные материалы",
                Margin,
                footerTop + 14f,
                SKTextAlign.Left,
                footerFont,
                Fill(Muted));

            // The cursor resets below the top edge. On the cover, this value is overridden
            // straight away.
            _y = 64f;
        }

        private void EndPage()
        {
            if (_canvas is null)
            {
                return;
            }

            // The SKDocument allows only one open page at a time. Ending the page here lets
            // StartPage begin the next one safely.
            _doc.EndPage();
            _canvas = null;
        }
    }
}
