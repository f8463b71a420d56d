namespace CallaVia.Studio.Services.DocumentImport.Parsing;

// Predict how wrapped text is laid out, so the imported text box (which uses
// fixed font sizes — see DocumentImportViews.ApplyTextStyle) is drawn BIG ENOUGH
// to hold every wrapped line without overlapping the next box. The SAME algorithm
// then renders the imported slide and the PowerPoint-only preview.
//
// Measuring stays inside THIS decision layer: nothing imported changes geometry,
// source fonts, authored content, or the document model. We only estimate a
// deterministic renderer effect size from the document's own box width + text.
internal static class TextFit
{
    // Estimated advance of one glyph as a fraction of the font size. These panels
    // run through glyph -> declared-name fallback mapping whose rendered width is
    // often WIDER than the typeface name implies, so measured across a full
    // Chinese+Latin mix these qualify deterministic size/wrap limits (never export
    // geometry, source fonts, or authored text).
    private const double NormalGlyphRatio = 0.55;
    private const double BoldGlyphRatio = 0.62;
    private const double GlyphLineHeight = 1.16;
    private const double FitWidthSafety = 1.18;

    // Largest font size (<= `fontSize`) at which `text`, word-wrapped at
    // `boxWidthPx`, fits both the box width and `boxHeightPx`. Returned outright
    // when it already fits; otherwise shrinks until it does (floored at
    // `fontSize * minScale`, rounded down to whole points for a stable
    // deterministic size). `insetX/insetY` reserve the shape's built-in
    // left/right + top/bottom insets.
    internal static double FitFontSize(string text, double boxWidthPx, double boxHeightPx, double fontSize, bool bold, double minScale = 0.6, double insetX = 0, double insetY = 0)
    {
        if (string.IsNullOrEmpty(text) || boxWidthPx <= 0 || boxHeightPx <= 0 || fontSize <= 0)
            return fontSize;
        double w = Math.Max(1, boxWidthPx - Math.Max(0, insetX));
        double h = Math.Max(1, boxHeightPx - Math.Max(0, insetY));
        // Width per character is the glyph ratio times the safety margin. For example, a normal
        // weight gives 0.55 × 1.18 ≈ 0.649 of the font size.
        double glyphRatio = (bold ? BoldGlyphRatio : NormalGlyphRatio) * FitWidthSafety;
        // The floor is never below 12 (or fontSize, when that is smaller), even when fontSize ×
        // minScale is smaller. For example, 16 × 0.6 gives 9.6, which is raised to 12.
        double min = Math.Min(fontSize, Math.Max(12, Math.Floor(fontSize * minScale)));
        double fs = fontSize;
        // The size steps down by 2 from the original, so an odd minimum can be skipped. If nothing
        // fits before reaching it, the minimum is returned.
        for (; fs > min; fs -= 2)
        {
            // This is the characters-per-line cap. For example, w = 300 at 20 px normal weight
            // gives floor(300 / 12.98) = 23.
            int cap = Math.Max(1, (int)Math.Floor(w / (fs * glyphRatio)));
            var (lines, maxLineChars) = WrapMetrics(text, cap);
            // A single word longer than the cap still takes its own line, so the width test also
            // rejects sizes where it overflows.
            if (lines * fs * GlyphLineHeight <= h && maxLineChars * fs * glyphRatio <= w)
                return fs;
        }
        // When the loop stops early, fs can end below min, so the result is clamped back up to the
        // floor.
        return Math.Max(min, fs);
    }

    // Minimum natural content box needed to render `text` at `fontSize` on its
    // explicit authored line boundaries without measurement-only wrapping. Size
    // reductions can create new renderer-measured soft wraps, so the second step
    // (resize authored boxes to this baseline) uses this quantified floor.
    internal static (double Width, double Height) RequiredBoxPx(string text, double fontSize, bool bold)
    {
        if (string.IsNullOrEmpty(text) || fontSize <= 0)
            return (0, 0);

        double glyphRatio = (bold ? BoldGlyphRatio : NormalGlyphRatio) * FitWidthSafety;
        int lines = 0;
        int longestLogicalLine = 0;
        foreach (string logicalLine in text.Split('\n'))
        {
            lines++;
            // Splitting on an empty separator array splits on any whitespace. Runs of spaces count
            // as one.
            string[] words = logicalLine.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            int logicalChars = words.Length == 0 ? 0 : words.Sum(w => w.Length) + (words.Length - 1);
            if (logicalChars > longestLogicalLine)
                longestLogicalLine = logicalChars;
        }
        // Split always returns at least one element, so this is only a guard.
        if (lines == 0) lines = 1;

        // One extra character of width is added as slack. For example, 10 characters at 20 px
        // normal weight give 11 × 12.98 ≈ 142.8 px.
        double width = (longestLogicalLine + 1) * fontSize * glyphRatio;
        double height = lines * fontSize * GlyphLineHeight;
        return (width, height);
    }

    // Wrapped-text height (px) at `boxWidthPx` for `text` at `fontSizePx`, using
    // the SAME glyph metric FitFontSize wraps by — so the imported renderer/export
    // geometry budget never falls back to a naive newline*size*1.2 under-estimate that
    // misses every wrap-only line on a narrow box.
    internal static double WrappedHeightPx(string text, double boxWidthPx, double fontSizePx, bool bold = false, double insetX = 0)
    {
        if (string.IsNullOrEmpty(text) || boxWidthPx <= 0 || fontSizePx <= 0)
            return 0;
        double w = Math.Max(1, boxWidthPx - Math.Max(0, insetX));
        double glyphRatio = (bold ? BoldGlyphRatio : NormalGlyphRatio) * FitWidthSafety;
        int cap = Math.Max(1, (int)Math.Floor(w / (fontSizePx * glyphRatio)));
        return WrapMetrics(text, cap).Lines * fontSizePx * GlyphLineHeight;
    }

    // Greedy wrap (mirroring the chart label wrapper): mixed CJK/Latin with
    // '\n'-separated logical lines, never moving a space-separated word across
    // lines. Returns (wrapped lines, widest wrapped line in chars).
    private static (int Lines, int MaxLineChars) WrapMetrics(string text, int maxCharsPerLine)
    {
        int lines = 0, maxLen = 0;
        foreach (string logicalLine in text.Split('\n'))
        {
            // Blank and whitespace-only lines still take up one line of height.
            if (logicalLine.Length == 0) { lines++; continue; }
            string[] words = logicalLine.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { lines++; continue; }
            int cur = 0, wrapped = 0;
            foreach (string word in words)
            {
                int next = cur == 0 ? word.Length : cur + 1 + word.Length;
                // A word is never broken, so a line may exceed maxCharsPerLine when one word alone
                // is longer.
                if (cur > 0 && next > maxCharsPerLine)
                {
                    wrapped++;
                    maxLen = Math.Max(maxLen, cur);
                    cur = word.Length;
                }
                else
                {
                    cur = next;
                }
            }
            if (cur > 0) { wrapped++; maxLen = Math.Max(maxLen, cur); }
            lines += Math.Max(1, wrapped);
        }
        // Lines is at least 1, but maxLen stays 0 for text made only of blank lines.
        return (Math.Max(1, lines), maxLen);
    }
}
