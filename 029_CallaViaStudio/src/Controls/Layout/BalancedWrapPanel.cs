/*
 * Arranges children in rows that all share one column count, which comes from the available width,
 * MinItemWidth and Spacing and is capped by MaxColumns and the child count. Measure and arrange
 * both split children into rows through ResolveColumnCount and ResolveCell, and arrange reuses the
 * DesiredSize values left by measure. Each row is as tall as its tallest child. With
 * UniformRowWidths, a short last row is divided as if it were full, so its cells line up with the
 * rows above.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Layout;

public sealed class BalancedWrapPanel : Panel
{
    public static readonly StyledProperty<bool> UniformRowWidthsProperty =
        AvaloniaProperty.Register<BalancedWrapPanel, bool>(nameof(UniformRowWidths), false);

    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<BalancedWrapPanel, double>(nameof(MinItemWidth), 360);

    public static readonly StyledProperty<double> MaxItemWidthProperty =
        AvaloniaProperty.Register<BalancedWrapPanel, double>(
            nameof(MaxItemWidth),
            double.PositiveInfinity,
            validate: value => value > 0);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<BalancedWrapPanel, double>(nameof(Spacing), 10);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<BalancedWrapPanel, int>(nameof(MaxColumns), 2);

    public bool UniformRowWidths
    {
        get => GetValue(UniformRowWidthsProperty);
        set => SetValue(UniformRowWidthsProperty, value);
    }

    public double MaxItemWidth
    {
        get => GetValue(MaxItemWidthProperty);
        set => SetValue(MaxItemWidthProperty, value);
    }

    static BalancedWrapPanel()
    {
        // A change to any of these properties invalidates measure, so rows and cell widths are
        // recomputed.
        AffectsMeasure<BalancedWrapPanel>(
            MinItemWidthProperty,
            MaxItemWidthProperty,
            SpacingProperty,
            MaxColumnsProperty,
            UniformRowWidthsProperty);
    }

    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
        {
            return new Size();
        }

        // An unbounded width falls back to MinItemWidth, which with the defaults gives one column.
        var width = double.IsFinite(availableSize.Width)
            ? Math.Max(0, availableSize.Width)
            : MinItemWidth;
        var columns = ResolveColumnCount(width);
        // A scale of 0 tells ResolveCell to skip pixel snapping.
        var scale = UseLayoutRounding ? LayoutHelper.GetLayoutScale(this) : 0;
        var height = 0.0;

        for (var index = 0; index < Children.Count; index += columns)
        {
            var rowHeight = 0.0;
            var count = Math.Min(columns, Children.Count - index);
            for (var offset = 0; offset < count; offset++)
            {
                var child = Children[index + offset];
                // Each child is measured at its exact cell width with unlimited height.
                var (_, itemWidth) = ResolveCell(width, offset, UniformRowWidths ? columns : count, scale);
                child.Measure(new Size(itemWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            if (index > 0)
            {
                height += Spacing;
            }

            height += rowHeight;
        }

        // The panel reports the resolved width, not the sum of its cell widths.
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = ResolveColumnCount(finalSize.Width);
        var scale = UseLayoutRounding ? LayoutHelper.GetLayoutScale(this) : 0;
        var y = 0.0;

        for (var index = 0; index < Children.Count; index += columns)
        {
            var count = Math.Min(columns, Children.Count - index);
            var rowHeight = 0.0;
            for (var offset = 0; offset < count; offset++)
            {
                // Every cell in a row is then arranged at this shared height.
                rowHeight = Math.Max(rowHeight, Children[index + offset].DesiredSize.Height);
            }

            for (var offset = 0; offset < count; offset++)
            {
                var (x, itemWidth) = ResolveCell(
                    finalSize.Width,
                    offset,
                    UniformRowWidths ? columns : count,
                    scale);
                Children[index + offset].Arrange(new Rect(x, y, itemWidth, rowHeight));
            }

            y += rowHeight + Spacing;
        }

        return finalSize;
    }

    private (double X, double Width) ResolveCell(
        double availableWidth,
        int column,
        int count,
        double scale)
    {
        // MaxItemWidth caps the span of the row. For example, with width 800, two cells, Spacing
        // 10 and MaxItemWidth 300, the span is 610, so the cells are 300 wide at x 0 and 310 and
        // are left-aligned.
        availableWidth = Math.Min(availableWidth, MaxItemWidth * count + Spacing * (count - 1));
        var width = Math.Max(0, (availableWidth - Spacing * (count - 1)) / count);
        var x = column * (width + Spacing);
        if (scale <= 0)
        {
            return (x, width);
        }

        var startPixel = Math.Round(x * scale);
        // Cell edges snap to device pixels. The last cell ends at the right edge of the span, so
        // the rounding remainder goes there.
        var endPixel = Math.Round((column == count - 1 ? availableWidth : x + width) * scale);
        var layoutWidth = Math.Max(0, endPixel - startPixel) / scale;
        // The width is cut to eight decimals and lowered one more step if rounding it up at this
        // scale would exceed the pixel span.
        var floored = Math.Floor(layoutWidth * 100000000) / 100000000;
        if (LayoutHelper.RoundLayoutSizeUp(new Size(floored, 0), scale).Width > layoutWidth)
        {
            floored = Math.Max(0, floored - 0.00000001);
        }

        return (startPixel / scale, floored);
    }

    private int ResolveColumnCount(double width)
    {
        var itemWidth = double.IsFinite(MinItemWidth) ? Math.Max(1, MinItemWidth) : 360;
        var spacing = double.IsFinite(Spacing) ? Math.Max(0, Spacing) : 0;
        // For example, width 800, MinItemWidth 360 and Spacing 10 give 810 / 370 = 2.19, which is
        // cut to 2 columns. The int.MaxValue cap keeps the cast from overflowing.
        var columns = (int)Math.Min(int.MaxValue, Math.Max(1, (width + spacing) / (itemWidth + spacing)));
        // The upper bound is at least 1, so a MaxColumns of zero or less still gives one column
        // and the row loops keep advancing.
        return Math.Clamp(columns, 1, Math.Max(1, Math.Min(Children.Count, MaxColumns)));
    }
}
