/*
 * Computes where projection overlay widgets go inside a viewport, with no drawing involved.
 * ArrangeBand sizes each widget from a resolution scale and its configured scale, then flows them
 * left to right into wrapped rows with a margin and gaps, centering each row vertically. Arrange
 * builds on that result, re-sizing each widget against the whole viewport, applying configured
 * width and height fractions, keeping it inside the viewport and optionally moving it to a custom
 * fractional position. ResolveTeleprompterBounds separately turns teleprompter settings into a
 * window rectangle.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>One arranged band entry. Pure layout input.</summary>
internal readonly record struct OverlayLayoutItem(
    OverlayWidgetKind Kind,
    int Width,
    int Height);

/// <summary>One arranged slot: where the widget lands and how it is drawn there.</summary>
internal readonly record struct OverlayLayoutPlacement(
    OverlayWidgetKind Kind,
    SKRect Bounds,
    float Scale,
    float Opacity);

/// <summary>
/// Pure band arrangement: callers pass dimensions and receive scales, bounds and opacity.
/// </summary>
public static class ProjectionOverlayLayout
{
    /// <summary>
    /// Returns one placement per item, in input order, or an empty array when the viewport has no
    /// area or there are no items.
    /// </summary>
    internal static OverlayLayoutPlacement[] Arrange(
        int width,
        int height,
        ReadOnlySpan<OverlayLayoutItem> items,
        ProjectionOverlayConfig config)
    {
        if (width <= 0 || height <= 0)
        {
            return [];
        }

        // The band is laid out with the full config so per-widget scales size the slots; per-widget
        // position settings are applied below rather than inside ArrangeBand.
        var placements = ArrangeBand(width, items, config, height);
        // Per-widget presentation sizing and positioning apply once here, after the band arrangement.
        for (var i = 0; i < placements.Length; i++)
        {
            var item = items[i];
            // Unlike the band pass, the growth cap below uses the whole viewport rather than a row
            // share, so a widget can end up larger than its band slot.
            var renderScale = ComputeRenderScale(width);
            var growCap = Math.Min((float)width / Math.Max(1, item.Width), (float)height / Math.Max(1, item.Height));
            var scale = Math.Min(renderScale * config.GetEffectiveWidgetScale(item.Kind), growCap);
            var widthLimit = Math.Min(width, MathF.Ceiling(Math.Max(1, item.Width) * scale));
            var heightLimit = Math.Min(height, MathF.Ceiling(Math.Max(1, item.Height) * scale));
            // Settings are looked up by the kind's name; a missing entry leaves presentation null,
            // so neither fraction override applies.
            config.WidgetSettings.TryGetValue(item.Kind.ToString(), out var presentation);
            if (presentation?.WidthFraction is { } fraction)
            {
                widthLimit = Math.Min(width, MathF.Ceiling((float)(width * fraction)));
            }

            if (presentation?.HeightFraction is { } heightFraction)
            {
                heightLimit = Math.Min(height, MathF.Ceiling((float)(height * heightFraction)));
            }

            // Keeps the band position but clamps it so the limited rectangle stays inside the
            // viewport; an oversized rectangle is pinned to the top-left corner.
            var limited = SKRect.Create(
                Math.Clamp(placements[i].Bounds.Left, 0, Math.Max(0, width - widthLimit)),
                Math.Clamp(placements[i].Bounds.Top, 0, Math.Max(0, height - heightLimit)),
                widthLimit,
                heightLimit);
            if (config.WidgetSettings.TryGetValue(item.Kind.ToString(), out var settings) &&
                settings is { UseCustomPosition: true })
            {
                // Positions are fractions of the free space: 0 is left or top, 1 is right or
                // bottom, so a 400 px widget at 0.5 in 1920 px lands at x = 760.
                limited = SKRect.Create(
                    (float)((width - limited.Width) * settings.HorizontalPosition),
                    (float)((height - limited.Height) * settings.VerticalPosition),
                    limited.Width,
                    limited.Height);
            }

            placements[i] = new(item.Kind, limited, scale, config.GetEffectiveWidgetOpacity(item.Kind));
        }

        return placements;
    }

    /// <summary>Window occupied by the teleprompter inside a viewport.</summary>
    public static SKRect ResolveTeleprompterBounds(
        TeleprompterOverlaySettings settings,
        double viewportWidth,
        double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Non-finite or non-positive viewport sizes yield an empty rectangle rather than an
        // exception.
        if (!double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight) ||
            viewportWidth <= 0 || viewportHeight <= 0)
        {
            return SKRect.Empty;
        }

        var width = (float)Math.Min(int.MaxValue, viewportWidth);
        var height = (float)Math.Min(int.MaxValue, viewportHeight);
        if (settings.FullWindow)
        {
            return SKRect.Create(width, height);
        }

        // Example: a 1000x500 viewport with Width 0.5, Height 0.2 and positions 0.5 and 1 gives a
        // 500x100 window at (250, 400).
        var overlayWidth = (float)(width * settings.Width);
        var overlayHeight = (float)(height * settings.Height);
        return SKRect.Create(
            (float)((width - overlayWidth) * settings.HorizontalPosition),
            (float)((height - overlayHeight) * settings.VerticalPosition),
            overlayWidth,
            overlayHeight);
    }

    /// <summary>
    /// Resolution multiplier for default widget sizes: 1 at 1920 px, clamped
    /// between 0.5 and 4.
    /// </summary>
    internal static float ComputeRenderScale(int width) =>
        width <= 0 ? 1f : Math.Clamp(width / 1920f, 0.5f, 4f);

    /// <summary>
    /// Without a height, the row share is effectively unlimited, so only the viewport width caps
    /// widget sizes.
    /// </summary>
    internal static OverlayLayoutPlacement[] ArrangeBand(
        int viewportWidth,
        ReadOnlySpan<OverlayLayoutItem> items,
        ProjectionOverlayConfig config,
        int viewportHeight = int.MaxValue)
    {
        if (items.Length == 0 || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return [];
        }

        var renderScale = ComputeRenderScale(viewportWidth);
        var designScale = renderScale * config.GetEffectiveWidgetScale();
        var outer = 32f * designScale;
        var gap = 18f * designScale;
        // The outer margin is capped at a tenth of the width; at 1920 px with a global scale of 1
        // it is 32 px and the gap 18 px.
        outer = MathF.Floor(Math.Min(outer, viewportWidth * 0.1f));
        gap = MathF.Floor(gap);
        var placements = new OverlayLayoutPlacement[items.Length];
        // Each widget may take at most an equal share of the viewport height, for example 360 px
        // each for three widgets at 1080 px.
        var rowHeight = viewportHeight / (float)items.Length;
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var scale = renderScale * config.GetEffectiveWidgetScale(item.Kind);
            // Zero widget sizes are treated as 1 to avoid division by zero.
            scale = Math.Min(scale, Math.Min((float)viewportWidth / Math.Max(1, item.Width),
                rowHeight / Math.Max(1, item.Height)));
            var bounds = SKRect.Create(
                Math.Min((float)viewportWidth, MathF.Ceiling(Math.Max(1, item.Width) * scale)),
                Math.Min(rowHeight, MathF.Ceiling(Math.Max(1, item.Height) * scale)));
            placements[i] = new(item.Kind, bounds, scale, config.GetEffectiveWidgetOpacity(item.Kind));
        }

        float x = outer;
        float y = outer;
        float rowMaxHeight = 0;
        var rowStart = 0;
        for (var i = 0; i < placements.Length; i++)
        {
            var placement = placements[i];
            var bounds = placement.Bounds;
            // A row wraps only when it already holds a widget, so an oversized widget still starts
            // a row by itself instead of looping.
            if (x > outer && x + bounds.Width > viewportWidth - outer)
            {
                CenterRow(placements, rowStart, i, rowMaxHeight);
                rowStart = i;
                x = outer;
                y += rowMaxHeight + gap;
                rowMaxHeight = 0;
            }

            // The x offset is pulled back so a wide widget's right edge never passes the viewport
            // width; y is not limited.
            bounds.Offset(Math.Min(x, viewportWidth - bounds.Width), y);
            placements[i] = placement with { Bounds = bounds };
            x += bounds.Width + gap;
            rowMaxHeight = Math.Max(rowMaxHeight, bounds.Height);
        }

        // The final row is never centered inside the loop, so it is centered here.
        CenterRow(placements, rowStart, placements.Length, rowMaxHeight);
        return placements;
    }

    /// <summary>
    /// Moves each item in [start, end) down by half its spare height; a 60 px item in a 100 px row
    /// moves 20 px.
    /// </summary>
    private static void CenterRow(
        OverlayLayoutPlacement[] items,
        int start,
        int end,
        float height)
    {
        for (var i = start; i < end; i++)
        {
            var bounds = items[i].Bounds;
            bounds.Offset(0, MathF.Floor((height - bounds.Height) / 2f));
            items[i] = items[i] with { Bounds = bounds };
        }
    }
}
