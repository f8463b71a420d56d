/*
 * Lays tabs out in one row that fills the available width. Measuring lets each child size freely;
 * arranging passes the desired widths to ComputeWidths and places children left to right.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Layout;

public sealed class FillTabsPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        var childWidth = 0d;
        var maxHeight = 0d;
        foreach (var child in Children)
        {
            // Infinite width lets each tab report its natural width.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            childWidth += child.DesiredSize.Width;
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }

        // Claims the full finite width; only an unbounded width falls back to the summed child
        // widths.
        return new Size(double.IsFinite(availableSize.Width)
            ? Math.Max(availableSize.Width, 0)
            : childWidth, maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var desired = new double[Children.Count];
        for (var i = 0; i < desired.Length; i++)
            desired[i] = Children[i].DesiredSize.Width;

        var widths = ComputeWidths(desired, finalSize.Width);
        var x = 0d;
        for (var i = 0; i < widths.Length; i++)
        {
            Children[i].Arrange(new Rect(x, 0, widths[i], finalSize.Height));
            x += widths[i];
        }
        return finalSize;
    }

    internal static double[] ComputeWidths(ReadOnlySpan<double> desired, double available)
    {
        var widths = new double[desired.Length];
        // An empty list, an unbounded width or a non-positive width leaves every width zero.
        if (widths.Length == 0 || !double.IsFinite(available) || available <= 0)
            return widths;

        double desiredTotal = 0;
        foreach (var width in desired)
            desiredTotal += Math.Max(0, width);
        var remaining = available - desiredTotal;

        var assigned = 0d;
        for (var i = 0; i < widths.Length; i++)
        {
            var desiredWidth = Math.Max(0, desired[i]);
            // Spare space is split evenly onto the desired widths; overflow scales them by
            // available/desiredTotal, e.g. 60 and 40 in 50 give 30 and 20.
            var width = remaining >= 0 || desiredTotal <= 0
                ? desiredWidth + (desiredTotal <= 0 ? available : remaining) / widths.Length
                : desiredWidth * available / desiredTotal;
            // Earlier widths floor to whole pixels; the last takes the remainder so widths sum to
            // available.
            widths[i] = i == widths.Length - 1
                ? Math.Max(0, available - assigned)
                : Math.Floor(width);
            assigned += widths[i];
        }
        return widths;
    }
}
