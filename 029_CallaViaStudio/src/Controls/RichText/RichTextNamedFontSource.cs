/*
 * Feeds Avalonia's text formatter with runs for a styled string, shaping runs that have a Skia
 * face through PresentationTextShaper instead of leaving them to Avalonia. The constructor splits
 * the text into paragraphs and resolves bidi levels for each one. For each request, GetTextRun
 * picks the style span at the index and narrows to a shaping window bounded by the caller's
 * boundaries and the paragraph. It then splits that window into segments by bidi level, script and
 * glyph coverage, shapes each segment once per typeface and size, and trims the shaped buffer to
 * the requested range. Shapers are cached until ReleaseShapingScratch; after that, each shaping
 * call uses a temporary shaper.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Utilities;
using HarfBuzzSharp;
using SkiaSharp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Text.Unicode;

namespace CallaVia.Studio.Controls.RichText;

internal sealed class RichTextNamedFontSource : ITextSource
{
  private readonly string _text;
  private readonly TextRunProperties _defaults;
  private readonly IReadOnlyList<ValueSpan<TextRunProperties>> _styles;
  private readonly Dictionary<Typeface, SKTypeface> _faces;
  private readonly float _advanceQuantum;
  private readonly int[] _shapingBoundaries;
  /// <summary>
  /// Keyed by range, typeface and size, so each such combination is shaped once and later requests
  /// reuse that result.
  /// </summary>
  private readonly Dictionary<(int Start, int End, Typeface Typeface, double EmSize), PresentationTextShaper.ShapedText> _shapes = new();
  /// <summary>
  /// Segmentation depends only on the window, glyph coverage, bidi levels and script, so font size
  /// is left out of this key.
  /// </summary>
  private readonly Dictionary<(int Start, int End, Typeface Typeface), List<ShapingSegment>> _segments = new();
  private readonly Dictionary<SKTypeface, PresentationTextShaper> _shapers = new();
  /// <summary>
  /// Cleared by ReleaseShapingScratch; while true, shapers are kept in _shapers for reuse.
  /// </summary>
  private bool _building = true;
  private readonly List<(int Start, int End, BidiParagraph Bidi)> _paragraphs = new();

  internal RichTextNamedFontSource(
    string text,
    TextRunProperties defaults,
    IReadOnlyList<ValueSpan<TextRunProperties>> styles,
    IReadOnlyDictionary<Typeface, SKTypeface> faces,
    float advanceQuantum,
    IReadOnlyList<int> shapingBoundaries)
  {
    _text = text;
    _defaults = defaults;
    _styles = styles;
    _faces = faces.ToDictionary((item) => item.Key, (item) => item.Value);
    _advanceQuantum = advanceQuantum;
    // With no boundaries, a single boundary at the text end lets each whole paragraph be one
    // shaping window.
    _shapingBoundaries = shapingBoundaries is { Count: > 0 } ? shapingBoundaries.ToArray() : [text.Length];

    var resolver = new BidiResolver();

    // Bidi levels are resolved per paragraph substring, so their offsets are paragraph-relative
    // and BuildSegments subtracts the paragraph start.
    foreach (var (Start, Length) in TextProperties.EnumerateParagraphs(text))
      _paragraphs.Add((Start, Start + Length, resolver.Resolve(text.Substring(Start, Length), 0)));
  }

  public Avalonia.Media.TextFormatting.TextRun? GetTextRun(int textSourceIndex)
  {
    if (textSourceIndex >= _text.Length)
      return null;

    if (TextProperties.IsParagraphBreak(_text[textSourceIndex]))
    {
      // A CR followed by LF is consumed as one two-character line end.
      var newLine = _text[textSourceIndex] == '\r' && textSourceIndex + 1 < _text.Length && _text[textSourceIndex + 1] == '\n';

      return new TextEndOfLine(newLine ? 2 : 1);
    }

    var properties = _defaults;
    var runEnd = _text.Length;
    // FindEndAfter finds the first span ending after the index; if that span starts later, the
    // index lies in a gap and defaults apply up to the span's start. For example, with a span at
    // [5,10) and index 2, the run is [2,5) with default properties.
    var index = FindEndAfter(_styles, textSourceIndex, (span) => span.Start + span.Length);

    if (index < _styles.Count)
    {
      var span = _styles[index];

      if (span.Start > textSourceIndex)
      {
        runEnd = Math.Min(runEnd, span.Start);
      }
      else
      {
        properties = span.Value;
        runEnd = Math.Min(runEnd, span.Start + span.Length);
      }
    }

    // Typefaces without a Skia face fall back to plain characters, so Avalonia shapes them itself.
    if (!_faces.TryGetValue(properties.Typeface, out var skTypeface))
      return new TextCharacters(_text.AsMemory(textSourceIndex, runEnd - textSourceIndex), properties);

    var paragraph = _paragraphs[FindEndAfter(_paragraphs, textSourceIndex, (item) => item.End)];
    var boundaryIndex = FindEndAfter(_shapingBoundaries, textSourceIndex, (value) => value);
    // For example, boundaries [4,12], paragraph [0,10) and index 6 give boundaryIndex 1 and the
    // window [4,10).
    var shapingStart = Math.Max(boundaryIndex == 0 ? 0 : _shapingBoundaries[boundaryIndex - 1], paragraph.Start);
    var shapingEnd = Math.Min(boundaryIndex == _shapingBoundaries.Length ? _text.Length : _shapingBoundaries[boundaryIndex], paragraph.End);
    var typeface = properties.Typeface;
    var glyphTypeface = typeface.GlyphTypeface;
    var segmentsKey = (shapingStart, shapingEnd, properties.Typeface);

    if (!_segments.TryGetValue(segmentsKey, out var segments))
    {
      segments = BuildSegments(shapingStart, shapingEnd, paragraph.Start, paragraph.Bidi, glyphTypeface);
      _segments.Add(segmentsKey, segments);
    }

    // The segments cover the window without gaps, so a lower-bound search on their ends finds the
    // one containing the index.
    var segment = segments[FindEndAfter(segments, textSourceIndex, (segment) => segment.End)];
    (var shapedStart, var shapedEnd, var level, var script, var supported) = segment;

    // Each unsupported segment holds a single text element; handing it back as characters leaves
    // font fallback to Avalonia.
    if (!supported)
      return new TextCharacters(_text.AsMemory(textSourceIndex, shapedEnd - textSourceIndex), properties);

    var shapesKey = (shapedStart, shapedEnd, properties.Typeface, properties.FontRenderingEmSize);

    if (!_shapes.TryGetValue(shapesKey, out var shaped))
    {
      using var font = new SKFont(skTypeface, (float)properties.FontRenderingEmSize)
      {
        LinearMetrics = true,
      };

      // Once building has ended, a fresh shaper is created, is not cached, and is disposed in the
      // finally block below.
      if (!_building || !_shapers.TryGetValue(skTypeface, out var shaper))
      {
        shaper = new PresentationTextShaper(skTypeface);

        if (_building)
          _shapers.Add(skTypeface, shaper);
      }

      var features = properties.FontFeatures?
        .Select((feature) => new Feature(Tag.Parse(feature.Tag), (uint)feature.Value, (uint)feature.Start, (uint)feature.End))
        .ToArray()
        ?? [];

      try
      {
        // Odd bidi levels shape right-to-left, and even levels shape left-to-right.
        shaped = shaper.ShapeRange(_text, shapedStart, shapedEnd - shapedStart, font, true, _advanceQuantum,
          (level & 1) == 0 ? Direction.LeftToRight : Direction.RightToLeft, script, features);
      }
      finally
      {
        if (!_building)
          shaper.Dispose();
      }

      _shapes.Add(shapesKey, shaped);
    }

    // The buffer covers the whole shaped segment and is trimmed to the request afterwards. Shaped
    // points are absolute pen positions, so subtracting the running advance sum turns them into
    // per-glyph offsets. For example, advances 10 and 10 with points at x 0 and 12 give offsets 0
    // and 2.
    var shapedBuffer = new ShapedBuffer(_text.AsMemory(shapedStart, shapedEnd - shapedStart), shaped.Codepoints.Length, glyphTypeface, properties.FontRenderingEmSize, level);
    var x = 0d;
    var letterSpacing = (properties as RichTextTrackingLayout.TrackedRunProperties)?.LetterSpacing ?? 0;

    for (var i = 0; i < shaped.Codepoints.Length; i++)
    {
      // Clusters are made relative to the segment start; letter spacing widens the advance but is
      // not added to x.
      shapedBuffer[i] = new Avalonia.Media.TextFormatting.GlyphInfo((ushort)shaped.Codepoints[i], (int)shaped.Clusters[i] - shapedStart, shaped.Advances[i] + letterSpacing, new Vector(shaped.Points[i].X - x, shaped.Points[i].Y));
      x += shaped.Advances[i];
    }

    try
    {
      if (shapedBuffer.Length == 0)
      {
        // Native shaping produces no glyphs for layout-only characters, but the text
        // source must still hand over the measured text.
        shapedBuffer.Dispose();
        shapedBuffer = new ShapedBuffer(_text.AsMemory(textSourceIndex, Math.Min(runEnd, shapedEnd) - textSourceIndex), 0, glyphTypeface, properties.FontRenderingEmSize, level);
      }
      else
      {
        // The front is cut off when the request starts inside the segment. The original buffer is
        // disposed only when Split returned neither part as that same buffer.
        if (textSourceIndex > shapedStart)
        {
          var split = shapedBuffer.Split(textSourceIndex - shapedStart);

          if (!ReferenceEquals(shapedBuffer, split.First) && !ReferenceEquals(shapedBuffer, split.Second))
            shapedBuffer.Dispose();

          split.First?.Dispose();
          shapedBuffer = split.Second ?? new ShapedBuffer(_text.AsMemory(textSourceIndex, Math.Min(runEnd, shapedEnd) - textSourceIndex), 0, glyphTypeface, properties.FontRenderingEmSize, level);
        }

        // The tail is trimmed to the nearer of the style run end and the segment end.
        if (shapedBuffer.Length > 0 && Math.Min(runEnd, shapedEnd) - textSourceIndex < shapedBuffer.Text.Length)
        {
          var split = shapedBuffer.Split(Math.Min(runEnd, shapedEnd) - textSourceIndex);

          if (!ReferenceEquals(shapedBuffer, split.First) && !ReferenceEquals(shapedBuffer, split.Second))
            shapedBuffer.Dispose();

          split.Second?.Dispose();
          shapedBuffer = split.First;
        }
      }

      return new ShapedTextRun(shapedBuffer, properties);
    }
    catch
    {
      // The buffer is disposed here only on failure; on success, ownership passes to the returned
      // run.
      shapedBuffer.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Walks the window one text element at a time and starts a new segment when the bidi level
  /// changes, when the font lacks a glyph, or when two different non-Common scripts meet. Common
  /// and Inherited characters join the surrounding script, and each unsupported element becomes its
  /// own segment flagged false.
  /// </summary>
  private List<ShapingSegment> BuildSegments(
    int start, int end, int paragraphStart, BidiParagraph bidi, GlyphTypeface glyphTypeface)
  {
    var segments = new List<ShapingSegment>();
    var utf16Span = bidi.Utf16Offsets.Span;
    var levelSpans = bidi.Levels.Span;
    var levelStart = utf16Span.BinarySearch(start - paragraphStart);

    // If start is not an exact entry start, the complement of the search result minus one is the
    // entry covering it.
    if (levelStart < 0)
      levelStart = Math.Max(0, ~levelStart - 1);

    var segmentStart = start;
    var level = levelSpans[levelStart];
    var script = Script.Common;

    for (var position = start; position < end;)
    {
      while (levelStart + 1 < utf16Span.Length && utf16Span[levelStart + 1] <= position - paragraphStart)
        levelStart++;

      var nextLevel = levelSpans[levelStart];
      var length = StringInfo.GetNextTextElementLength(_text.AsSpan(position, end - position));
      var nextScript = Script.Common;
      var supported = true;

      foreach (var rune in _text.AsSpan(position, length).EnumerateRunes())
      {
        // Glyph 0 marks a character missing from the font, so one missing rune makes the whole
        // element unsupported.
        supported &= glyphTypeface.CharacterToGlyphMap[rune.Value] != 0;
        var runeScript = HarfBuzzSharp.UnicodeFunctions.Default.GetScript(rune.Value);

        if (runeScript != Script.Common && runeScript != Script.Inherited)
          nextScript = runeScript;
      }

      if (!supported || nextLevel != level || (script != Script.Common && nextScript != Script.Common && nextScript != script))
      {
        if (segmentStart < position)
          segments.Add(new ShapingSegment(segmentStart, position, level, script, true));

        segmentStart = position;
        script = Script.Common;
      }

      level = nextLevel;

      if (nextScript != Script.Common)
        script = nextScript;

      position += length;

      if (!supported)
      {
        segments.Add(new ShapingSegment(segmentStart, position, level, script, false));
        segmentStart = position;
        script = Script.Common;
      }
    }

    if (segmentStart < end)
      segments.Add(new ShapingSegment(segmentStart, end, level, script, true));

    return segments;
  }

  /// <summary>
  /// A lower-bound binary search that returns the first index whose end exceeds position, or Count
  /// if there is none. Ends must be ascending. For example, ends [3,7,9] and position 7 give 2.
  /// </summary>
  static int FindEndAfter<T>(IReadOnlyList<T> ranges, int position, Func<T, int> getEnd)
  {
    var low = 0;
    var high = ranges.Count;

    while (low < high)
    {
      var mid = low + (high - low) / 2;

      if (getEnd(ranges[mid]) <= position)
        low = mid + 1;
      else
        high = mid;
    }

    return low;
  }

  /// <summary>
  /// Disposes the cached shapers but keeps the shape and segment caches, so requests already made
  /// are still served from cache.
  /// </summary>
  internal void ReleaseShapingScratch()
  {
    _building = false;

    foreach (var shaper in _shapers.Values)
      shaper.Dispose();

    _shapers.Clear();
  }

  private readonly record struct ShapingSegment(int Start, int End, sbyte Level, Script Script, bool Supported);
}
