/*
 * Works out a text box's scroll range, its clamped offset and the scrollbar track and thumb
 * rectangles from the box size and content height. It also maps a dragged thumb top back to a
 * scroll offset. Create builds the geometry, and OffsetFromThumb reads Track, Thumb and Maximum
 * from it.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>Scroll range and scrollbar rectangles of a text box.</summary>
internal readonly record struct TextScrollGeometry(double Maximum, double Offset, SKRect Track, SKRect Thumb)
{
    internal static TextScrollGeometry Create(double width, double height, double contentHeight, double offset, int mode)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(contentHeight) || width <= 0d || height <= 0d)
            return default;
        var maximum = Math.Max(0d, contentHeight - height);
        offset = double.IsFinite(offset) ? Math.Clamp(offset, 0d, maximum) : 0d;
        // Mode 2, or mode 0 with under half a unit of overflow, gives no rectangles, so the thumb
        // travel is zero. Any other mode draws the bar even when nothing scrolls.
        if (mode == 2 || (mode == 0 && maximum < 0.5))
            return new TextScrollGeometry(maximum, offset, default, default);
        var barWidth = (float)Math.Min(16d, width);
        var track = SKRect.Create((float)width - barWidth, 0f, barWidth, (float)height);
        // The thumb is proportional but at least min(32, height/2). For example, height 100 and
        // content 400 give 25, which is raised to 32.
        var thumbHeight = (float)Math.Min(height,
            Math.Max(Math.Min(32d, height / 2d), height * height / Math.Max(height, contentHeight)));
        // Offset 150 of maximum 300 puts the thumb at 0.5 × (100 − 32) = 34.
        var thumbTop = maximum > 0d ? (float)(offset / maximum * (height - thumbHeight)) : 0f;
        var inset = Math.Min(2f, barWidth / 4f);
        return new TextScrollGeometry(maximum, offset, track,
            SKRect.Create(track.Left + inset, thumbTop, barWidth - inset * 2f, thumbHeight));
    }

    internal double OffsetFromThumb(double top)
    {
        double travel = Track.Height - Thumb.Height;
        // A thumb that fills the track, or a default geometry, has no travel, so this yields
        // offset 0.
        if (!(travel > 0d) || !double.IsFinite(top))
            return 0d;
        return Math.Clamp(top / travel, 0d, 1d) * Maximum;
    }
}
