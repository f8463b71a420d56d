using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using SkiaSharp;

namespace CallaVia.Studio.Controls.RichText;

/// <summary>
/// Builds a <see cref="TextLayout"/> with per-character letter spacing (character
/// tracking). The style and tracking spans are split into runs over which the
/// properties are constant, and the resulting run list is passed to the layout.
/// Letter spacing per run is applied where the named-face text source shapes the runs.
/// </summary>
internal static class RichTextTrackingLayout
{
    /// <summary>
    /// Empty text produces no runs and an empty layout.
    /// </summary>
    internal static TextLayout Create(
        string text,
        Typeface typeface,
        double size,
        IBrush foreground,
        TextAlignment alignment,
        TextWrapping wrapping,
        FlowDirection direction,
        double width,
        double height,
        double lineHeight,
        FontFeatureCollection features,
        IReadOnlyList<ValueSpan<TextRunProperties>> styles,
        IReadOnlyList<ValueSpan<double>> tracking,
        IReadOnlyList<ValueSpan<double>>? paragraphIndents = null,
        IReadOnlyDictionary<Typeface, SKTypeface>? namedFaces = null,
        float advanceQuantum = 0f,
        IReadOnlyList<int>? shapingBoundaries = null)
    {
        var defaultProps = new GenericTextRunProperties(typeface, size, null, foreground, null,
                                                        BaselineAlignment.Baseline, null, features);

        var runs = new List<ValueSpan<TextRunProperties>>(styles.Count + tracking.Count);
        int position = 0;
        int styleIndex = 0;
        int trackIndex = 0;

        // Each pass emits one run from position to the nearest boundary of the current style or
        // tracking span, so runs are contiguous and cover the text exactly. Both lists are assumed
        // sorted by Start and non-overlapping; otherwise spans are skipped or cut short.
        while (position < text.Length)
        {
            // Spans ending at or before position are consumed; an empty span (Length 0) is skipped
            // here and never applied.
            while (styleIndex < styles.Count &&
                   styles[styleIndex].Start + styles[styleIndex].Length <= position)
            {
                styleIndex++;
            }

            while (trackIndex < tracking.Count &&
                   tracking[trackIndex].Start + tracking[trackIndex].Length <= position)
            {
                trackIndex++;
            }

            int runEnd = text.Length;
            TextRunProperties props = defaultProps;
            double letterSpacing = 0;

            if (styleIndex < styles.Count)
            {
                var s = styles[styleIndex];
                // A gap before the next span gets the default properties and ends where that span
                // begins, e.g. style at 5..9 with position 2 gives a default run 2..5.
                if (s.Start > position)
                {
                    runEnd = Math.Min(runEnd, s.Start);
                }
                else
                {
                    props = s.Value;
                    runEnd = Math.Min(runEnd, s.Start + s.Length);
                }
            }

            if (trackIndex < tracking.Count)
            {
                var t = tracking[trackIndex];
                if (t.Start > position)
                {
                    runEnd = Math.Min(runEnd, t.Start);
                }
                else
                {
                    letterSpacing = t.Value;
                    runEnd = Math.Min(runEnd, t.Start + t.Length);
                }
            }

            // Properties are rebuilt for every run so LetterSpacing can vary independently of the
            // style; a style's own letter spacing is replaced by the tracking value, or 0 outside
            // tracking spans.
            runs.Add(new ValueSpan<TextRunProperties>(position, runEnd - position,
                new TrackedRunProperties(props, letterSpacing)));

            position = runEnd;
        }

        TextLayout layout;
        // Named faces take the custom text source path, which alone applies advance rounding and
        // shaping boundaries; they are ignored on the other paths.
        if (namedFaces != null && namedFaces.Count > 0)
        {
            var fontSource = new RichTextNamedFontSource(text, defaultProps, runs, namedFaces, advanceQuantum, shapingBoundaries);
            var paragraphProps = new GenericTextParagraphProperties(
                direction,
                alignment,
                true,
                false,
                defaultProps,
                wrapping,
                lineHeight,
                0,
                0);

            try
            {
                // Avalonia 12 lays out a text source with one set of paragraph properties, so
                // per-paragraph indents are not applied here.
                layout = new TextLayout(fontSource, paragraphProps, null, width, height);
            }
            finally
            {
                // Runs in finally so the scratch is released even when layout construction throws.
                fontSource.ReleaseShapingScratch();
            }

            return layout;
        }

        // Without named faces Avalonia 12 shapes the runs itself and takes letter spacing and
        // indents only for the whole layout: a tracking span over all of the text is applied,
        // other tracking and the paragraph indents are not.
        var layoutSpacing = tracking.Count == 1 && tracking[0].Start == 0 && tracking[0].Length >= text.Length
            ? tracking[0].Value
            : 0;
        return new TextLayout(text, typeface, size, foreground, alignment,
                              wrapping, null, null, direction,
                              width, height, lineHeight, layoutSpacing, 0, features, runs, null);
    }

    /// <summary>
    /// Run properties carrying the run's letter spacing, which the named-face text source adds to
    /// each glyph advance.
    /// </summary>
    internal sealed class TrackedRunProperties(TextRunProperties source, double letterSpacing)
        : GenericTextRunProperties(source.Typeface, source.FontRenderingEmSize, source.TextDecorations,
            source.ForegroundBrush, source.BackgroundBrush, source.BaselineAlignment, source.CultureInfo,
            source.FontFeatures)
    {
        public double LetterSpacing { get; } = letterSpacing;
    }
}
