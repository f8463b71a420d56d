/*
 * Gives the next vertical scroll offset while a timeline row is dragged to reorder it. The list
 * scrolls near the top or bottom edge. A pointer outside the viewport's width, or more than 32 px
 * above or below it, leaves the offset unchanged.
 */
namespace CallaVia.Studio.Controls.Animation.Timeline;

internal static class TimelineReorderScroll
{
    internal static double NextOffset(
        double offset, Avalonia.Point pointer,
        Avalonia.Size viewport, Avalonia.Size extent, double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0 || viewport.Height <= 0
            || pointer.X < 0 || pointer.X > viewport.Width
            || pointer.Y < -32 || pointer.Y > viewport.Height + 32)
            return offset;
        const double px = 480;
        var threshold = Math.Min(32, viewport.Height / 2);
        // The edge band is 32 px, or half the viewport if that is smaller. Speed grows with depth
        // into the band: 16 px deep in a 32 px band scrolls at 240 px/s. Each frame counts for at
        // most 0.05 s.
        var direction = pointer.Y < threshold
            ? -Math.Clamp((threshold - pointer.Y) / threshold, 0, 1)
            : pointer.Y > viewport.Height - threshold
                ? Math.Clamp((pointer.Y - viewport.Height + threshold) / threshold, 0, 1)
                : 0;
        return Math.Clamp(
            offset + direction * px * Math.Min(seconds, 0.05),
            0,
            Math.Max(0, extent.Height - viewport.Height));
    }
}
