/*
 * Builds a wrapped, shaped layout of a script once, in the constructor, and then maps between
 * grapheme positions and vertical pixel offsets. The text is split into graphemes and cut into
 * hard lines at line-break graphemes. Each hard line is wrapped to the width by measuring ranges,
 * and every visual line is shaped with HarfBuzz into a text blob; wrapped non-final lines also get
 * a justified blob. All rows share one fixed height, so GetPosition and GetOffset are inverse
 * linear interpolations over the same list that Draw paints. GetPosition, GetOffset and Draw throw
 * after Dispose, which releases the blobs the lines own.
 */
using System.Globalization;
using SkiaSharp.HarfBuzz;
using SkiaSharp;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Provides an immutable, native-shaped grapheme-to-position layout for one teleprompter script.
/// </summary>
/// <remarks>
/// Callers must invoke <see cref="Dispose"/> when finished to release retained shaped blobs.
/// </remarks>
public sealed class TeleprompterTextLayout : IDisposable
{
    /// <summary>
    /// Visual lines in top-to-bottom order. Line i occupies the row starting at i times
    /// _lineAdvance, and the Start and End grapheme positions increase along the list.
    /// </summary>
    private readonly List<Line> _lines = new();
    private readonly float _lineAdvance;
    private readonly float _width;
    private readonly float _underlineTop;
    private readonly float _underlineThickness;
    private bool _disposed;
    /// <summary>
    /// Running total of characters handed to MeasureText during wrapping, exposed internally as a
    /// measurement count.
    /// </summary>
    private long _measuredCharacterCount;
    /// <summary>
    /// Null lets HarfBuzz guess each line's direction; true or false forces that direction for
    /// every line.
    /// </summary>
    private readonly bool? _rightToLeft;

    /// <summary>Gets the total grapheme position (0 through EndPosition).</summary>
    public double EndPosition { get; }
    /// <summary>Gets total height in pixel space.</summary>
    public float TotalHeight { get; }
    internal long MeasuredCharacterCount => _measuredCharacterCount;

    public TeleprompterTextLayout(
        string text,
        string fontFamily,
        float fontSize,
        float width,
        float lineHeight = 1.5f,
        bool isBold = false,
        bool isItalic = false,
        int? fontWeight = null,
        bool? rightToLeft = null)
    {
        _rightToLeft = rightToLeft;
        text ??= "";
        fontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily;
        fontSize = float.IsFinite(fontSize) ? Math.Max(fontSize, 1) : 48;
        _width = float.IsFinite(width) ? Math.Max(1, width) : 960;
        _lineAdvance = fontSize * (float.IsFinite(lineHeight) ? Math.Clamp(lineHeight, 1, 3) : 1.5f);
        // Start indices of each grapheme in text. Positions elsewhere count graphemes, not chars,
        // so a combined character sequence is one step.
        int[] graphemes = StringInfo.ParseCombiningCharacters(text);
        EndPosition = graphemes.Length;
        // Empty text leaves no lines and a TotalHeight of zero, so both lookups return 0 and Draw
        // paints nothing.
        if (graphemes.Length == 0) return;

        var typeface = SharedTypefaceCache.Get(fontFamily, fontWeight ?? (isBold ? 700 : 400), isItalic);
        using var measureFont = new SKFont(typeface, fontSize, 1, 0) { Subpixel = true, Edging = SKFontEdging.Antialias };
        measureFont.GetFontMetrics(out var metrics);
        _underlineThickness = Math.Max(1, metrics.UnderlineThickness ?? 1);
        _underlineTop = -metrics.Ascent + (metrics.UnderlinePosition ?? metrics.Descent / 2);
        using var shaper = new SKShaper(typeface);
        try
        {
            for (int start = 0, next; start < graphemes.Length; start = next)
            {
                // Scans to the next grapheme whose first character is a line break; notLineBreak
                // ends as the hard line's exclusive end.
                int notLineBreak = start;
                while (notLineBreak < graphemes.Length && text[graphemes[notLineBreak]] is not ('\n' or '\r')) notLineBreak++;
                // next skips the break grapheme itself, so the break belongs to the line before it
                // and is never drawn.
                next = notLineBreak < graphemes.Length ? notLineBreak + 1 : notLineBreak;
                // An empty hard line, such as the second of two consecutive breaks, still gets a
                // blank row spanning just its break grapheme.
                if (start == notLineBreak)
                    AddLine(text, graphemes, start, notLineBreak, next, measureFont, shaper);
                else
                    while (start < notLineBreak)
                    {
                        int visualEnd = FindLineEnd(text, graphemes, start, notLineBreak, measureFont);
                        // Only the last wrapped piece consumes the break. Earlier pieces end where
                        // the next one starts and are marked for justification, so a paragraph's
                        // final line is never justified.
                        AddLine(text, graphemes, start, visualEnd, visualEnd == notLineBreak ? next : visualEnd, measureFont, shaper, visualEnd < notLineBreak);
                        start = visualEnd;
                    }
            }

            // A trailing break gets an empty, zero-length row at EndPosition, so a position after
            // it sits on a new line.
            if (text.Length > 0 && text[^1] is '\n' or '\r')
                _lines.Add(new Line(graphemes.Length, graphemes.Length, 0, null));
            TotalHeight = _lines.Count * _lineAdvance;
        }
        catch
        {
            // Releases the blobs already built for earlier lines before the exception propagates.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps a vertical pixel offset to a fractional grapheme position by linear interpolation
    /// inside its row. For example, with a 72-pixel advance, offset 108 lands halfway through row 1
    /// and returns that row's Start plus half its span. Offsets at or past TotalHeight give
    /// EndPosition.
    /// </summary>
    public double GetPosition(double verticalOffset)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_lines.Count == 0 || double.IsNaN(verticalOffset) || verticalOffset <= 0) return 0;
        if (verticalOffset >= TotalHeight) return EndPosition;
        int lineIndex = Math.Min(_lines.Count - 1, (int)(verticalOffset / _lineAdvance));
        var line = _lines[lineIndex];
        double amount = Math.Clamp((verticalOffset - lineIndex * (double)_lineAdvance) / _lineAdvance, 0, 1);
        return line.Start + (line.End - line.Start) * amount;
    }

    /// <summary>
    /// Inverse of GetPosition. A binary search finds the first row whose End exceeds the position,
    /// or else the last row. The fraction through that row is added to its index before scaling by
    /// the advance, and zero-length rows yield their top edge.
    /// </summary>
    public float GetOffset(double graphemePosition)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_lines.Count == 0 || double.IsNaN(graphemePosition) || graphemePosition <= 0) return 0;
        double position = Math.Min(graphemePosition, EndPosition);
        int low = 0, high = _lines.Count - 1;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (_lines[middle].End <= position) low = middle + 1;
            else high = middle;
        }
        var line = _lines[low];
        double amount = line.End == line.Start ? 0 : (position - line.Start) / (line.End - line.Start);
        return (float)((low + Math.Clamp(amount, 0, 1)) * _lineAdvance);
    }

    /// <summary>
    /// Draws the text using alignment/justification/RTL/underline retained state.
    /// </summary>
    public void Draw(
        SKCanvas canvas,
        SKPaint paint,
        float offset,
        float viewportHeight,
        string alignment = "Center",
        bool isUnderlined = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_lines.Count == 0 || !float.IsFinite(offset) || !float.IsFinite(viewportHeight) || viewportHeight <= 0) return;
        // One extra row above the viewport is included. Both ends are clamped into the list, so
        // offsets beyond the text still index valid rows.
        int first = Math.Clamp((int)MathF.Floor(offset / _lineAdvance) - 1, 0, _lines.Count - 1);
        int last = Math.Clamp((int)MathF.Ceiling((offset + viewportHeight) / _lineAdvance), 0, _lines.Count - 1);
        for (int i = first; i <= last; i++)
        {
            var line = _lines[i];
            if (line.Blob is null) continue;
            bool useJustifiedBlob = alignment == "Justify" && line.JustifiedBlob is not null;
            // Justify without a justified blob falls back to right alignment for right-to-left
            // lines and to left alignment otherwise.
            float x = alignment switch
            {
                "Right" => _width - line.Width,
                "Center" => (_width - line.Width) / 2,
                "Justify" when !useJustifiedBlob && line.RightToLeft => _width - line.Width,
                _ => 0
            };
            // Each blob was shaped with its baseline one ascent below the row top, so drawing at
            // the row top keeps the glyphs inside the row.
            canvas.DrawText(useJustifiedBlob ? line.JustifiedBlob : line.Blob, x, i * _lineAdvance - offset, paint);
            if (isUnderlined)
                canvas.DrawRect(SKRect.Create(
                    x,
                    i * _lineAdvance - offset + _underlineTop,
                    useJustifiedBlob ? _width : line.Width,
                    _underlineThickness), paint);
        }
    }

    /// <summary>
    /// Returns the exclusive grapheme end of the next visual line. A galloping search doubles the
    /// span from start until a range overflows _width, then a binary search finds the longest
    /// fitting prefix. The result is at least start + 1, so a single over-wide grapheme still forms
    /// a line and the caller always advances.
    /// </summary>
    private int FindLineEnd(string text, int[] indices, int start, int end, SKFont font)
    {
        int low = start + 1;
        int high = low;
        while (high < end)
        {
            int exponent = high - start;
            // For instance, from start 10 the probes end at 12, 14, 18 and 26, each capped at end,
            // doubling the measured span every time.
            int next = start + (int)Math.Min(end - start, exponent * 2L);
            high = next;
            if (MeasureRange(text, indices, start, next, font) > _width)
            {
                high--;
                break;
            }
            low = next;
        }

        while (low < high)
        {
            int middle = low + (high - low + 1) / 2;
            if (MeasureRange(text, indices, start, middle, font) <= _width) low = middle;
            else high = middle - 1;
        }

        // When the rest of the hard line fits, no word break is needed. Otherwise the line breaks
        // after the last whitespace grapheme in the fitting prefix, or mid-word at low if there is
        // none.
        if (low == end) return end;
        for (int candidate = low; candidate > start; candidate--)
            if (char.IsWhiteSpace(text[indices[candidate - 1]])) return candidate;
        return low;
    }

    private float MeasureRange(string text, int[] indices, int start, int end, SKFont font)
    {
        // A range ending at the last grapheme runs to the end of the string.
        int length = (end < indices.Length ? indices[end] : text.Length) - indices[start];
        _measuredCharacterCount += length;
        return font.MeasureText(text.AsSpan(indices[start], length));
    }

    private void AddLine(
        string text,
        int[] indices,
        int start,
        int visualEnd,
        int consumedEnd,
        SKFont font,
        SKShaper shaper,
        bool justify = false)
    {
        int characterStart = indices[start];
        int characterEnd = visualEnd < indices.Length ? indices[visualEnd] : text.Length;
        var raw = text[characterStart..characterEnd];
        // Trailing whitespace is dropped, so the space at a wrap point adds neither width nor
        // underline.
        string line = raw.TrimEnd();
        if (line.Length == 0)
        {
            _lines.Add(new Line(start, consumedEnd, 0, null));
            return;
        }

        font.GetFontMetrics(out var metrics);
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(line);
        buffer.GuessSegmentProperties();
        // A forced direction overrides only the guessed direction; the guessed script and language
        // stay.
        if (_rightToLeft is bool forcedRightToLeft)
            buffer.Direction = forcedRightToLeft ? HarfBuzzSharp.Direction.RightToLeft : HarfBuzzSharp.Direction.LeftToRight;
        bool rightToLeft = buffer.Direction == HarfBuzzSharp.Direction.RightToLeft;
        // Shaping offsets glyphs down by the ascent, which makes each blob's origin the top edge
        // of its row.
        var result = shaper.Shape(buffer, 0, -metrics.Ascent, font);
        if (result.Codepoints.Length == 0)
        {
            _lines.Add(new Line(start, consumedEnd, 0, null));
            return;
        }

        using var builder = new SKTextBlobBuilder();
        var run = builder.AllocatePositionedRun(font, result.Codepoints.Length);
        for (int i = 0; i < result.Codepoints.Length; i++)
        {
            run.Glyphs[i] = (ushort)result.Codepoints[i];
            run.Positions[i] = result.Points[i];
        }
        _lines.Add(new Line(start, consumedEnd, result.Width, builder.Build(), null, rightToLeft));
        // Only wrapped, non-final lines narrower than the width get a justified copy.
        if (!justify || result.Width >= _width) return;

        // HarfBuzz clusters are logical text indices. Count the stretchable spaces
        // before each index of the trimmed line to distribute the extra width.
        int[] collapsedSpaces = new int[line.Length + 1];
        // collapsedSpaces[i] counts the stretchable spaces before index i. These are whitespace
        // characters after the first non-whitespace one, excluding the no-break spaces U+00A0 and
        // U+202F. For "a b  c" the counts by index are 0,0,1,1,2,3,3.
        bool collapsionStarted = false;
        for (int i = 0; i < line.Length; i++)
        {
            bool whitespace = char.IsWhiteSpace(line[i]);
            collapsedSpaces[i + 1] = collapsedSpaces[i] + (collapsionStarted && whitespace &&
                line[i] is not ('\u00a0' or '\u202f') ? 1 : 0);
            collapsionStarted |= !whitespace;
        }
        if (collapsedSpaces[^1] == 0) return;
        // In the example above, 30 extra pixels give 10 per space: the glyph for "c" moves right
        // by 30 and the glyph for "b" by 10.
        float stretchPerSpace = (_width - result.Width) / collapsedSpaces[^1];
        using var justifiedBuilder = new SKTextBlobBuilder();
        var justifiedRun = justifiedBuilder.AllocatePositionedRun(font, result.Codepoints.Length);
        for (int i = 0; i < result.Codepoints.Length; i++)
        {
            // Each cluster index is capped at the last index of the trimmed line before the
            // lookups.
            int logicalBefore = (int)Math.Min(result.Clusters[i], (uint)(line.Length - 1));
            // Right-to-left glyphs run leftward from the logical end, so each one shifts by the
            // spaces logically after it. Left-to-right glyphs shift by the spaces before them.
            int spaceWidth = rightToLeft
                ? collapsedSpaces[^1] - collapsedSpaces[logicalBefore + 1]
                : collapsedSpaces[logicalBefore];
            justifiedRun.Glyphs[i] = (ushort)result.Codepoints[i];
            justifiedRun.Positions[i] = new SKPoint(
                result.Points[i].X + stretchPerSpace * spaceWidth,
                result.Points[i].Y);
        }
        // The record is replaced rather than mutated; the target is the line added just above.
        _lines[^1] = _lines[^1] with { JustifiedBlob = justifiedBuilder.Build() };
    }

    /// <summary>
    /// Repeated calls do nothing. The list is cleared so the disposed blob references are dropped.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var line in _lines)
        {
            line.Blob?.Dispose();
            line.JustifiedBlob?.Dispose();
        }
        _lines.Clear();
    }

    /// <summary>
    /// Start and End are grapheme positions, and End includes a consumed line break. Width is the
    /// shaped width of the trimmed text, and Blob is null for rows with nothing to draw.
    /// </summary>
    private sealed record Line(
        int Start,
        int End,
        float Width,
        SKTextBlob? Blob,
        SKTextBlob? JustifiedBlob = null,
        bool RightToLeft = false);
}
