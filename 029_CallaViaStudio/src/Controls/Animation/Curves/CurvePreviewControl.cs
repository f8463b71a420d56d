/*
 * Draws a small preview of an easing curve by sampling Easing.Apply at 24 evenly spaced inputs
 * from 0 to 1, mapping each result into a padded plot box and joining neighbouring samples with
 * line segments over two dashed reference lines for the values 0 and 1. Static change handlers
 * redraw when the easing changes and push new brush or thickness values into one reused pen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Controls.Animation.Curves;

/// <summary>
/// Thumbnail sparkline: evaluates <see cref="Easing"/> at 24 points and polylines them.
/// No gridlines, no axis labels, no timer, no input handling. Pure render.
/// </summary>
public sealed class CurvePreviewControl : Control
{
    public static readonly StyledProperty<EasingType> EasingProperty =
        AvaloniaProperty.Register<CurvePreviewControl, EasingType>(nameof(Easing));

    public static readonly StyledProperty<IBrush?> StrokeBrushProperty =
        AvaloniaProperty.Register<CurvePreviewControl, IBrush?>(nameof(StrokeBrush),
            defaultValue: new SolidColorBrush(Color.FromArgb(255, 100, 200, 255)));

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<CurvePreviewControl, double>(nameof(StrokeThickness), 1.5);

    public EasingType Easing { get => GetValue(EasingProperty); set => SetValue(EasingProperty, value); }
    public IBrush? StrokeBrush { get => GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    /// <summary>
    /// Built once from the property values at construction time and then mutated in place by the
    /// change handlers, so rendering never allocates a pen.
    /// </summary>
    private readonly Pen _curvePen;
    private readonly Pen _baselinePen = new(
        new SolidColorBrush(Color.FromArgb(60, 200, 200, 200)), 1,
        new DashStyle(new double[] { 2, 2 }, 0));

    private const int SampleCount = 24;
    /// <summary>
    /// Reused buffer, fully overwritten on every render.
    /// </summary>
    private readonly Point[] _samples = new Point[SampleCount];

    public CurvePreviewControl()
    {
        // Eased values outside 0..1 plot beyond the padded box, and clipping keeps them inside the
        // control.
        ClipToBounds = true;
        _curvePen = new Pen(StrokeBrush, StrokeThickness, null, PenLineCap.Round);
    }

    static CurvePreviewControl()
    {
        EasingProperty.Changed.AddClassHandler<CurvePreviewControl>((c, _) => c.InvalidateVisual());
        // Mutating Pen.Brush/Thickness does NOT self-invalidate ⇒
        // bindable StrokeBrush/StrokeThickness would silently not redraw.
        StrokeBrushProperty.Changed.AddClassHandler<CurvePreviewControl>(
            (c, e) => { c._curvePen.Brush = e.NewValue as IBrush ?? c._curvePen.Brush; c.InvalidateVisual(); });
        // A null brush or a non-double value keeps the pen's previous setting rather than clearing
        // it.
        StrokeThicknessProperty.Changed.AddClassHandler<CurvePreviewControl>(
            (c, e) => { c._curvePen.Thickness = e.NewValue as double? ?? c._curvePen.Thickness; c.InvalidateVisual(); });
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        const double xPad = 2.0;
        // Vertical padding is 18% of the height on each side, for example 2.88 at height 16, which
        // leaves a plot height of 10.24 with room for overshoot.
        double yPad = bounds.Height * 0.18;
        double plotWidth = bounds.Width - 2 * xPad;
        double plotHeight = bounds.Height - 2 * yPad;
        if (plotWidth <= 0 || plotHeight <= 0) return;

        double baselineY = yPad + plotHeight; // t == 0
        double topY = yPad;                   // t == 1 (control-point-driven values may exceed this)
        context.DrawLine(_baselinePen, new Point(xPad, topY), new Point(xPad + plotWidth, topY));
        context.DrawLine(_baselinePen, new Point(xPad, baselineY), new Point(xPad + plotWidth, baselineY));

        var easing = Easing;
        for (var i = 0; i < SampleCount; i++)
        {
            // Dividing by 23 puts the first sample at exactly 0 and the last at exactly 1.
            float tParam = i / (float)(SampleCount - 1);
            float value = global::CallaVia.Studio.Domain.Animations.Easing.Apply(easing, tParam);
            double x = xPad + tParam * plotWidth;
            // Screen y grows downward, so value 0 lands on the baseline and value 1 lands on topY.
            double y = baselineY - value * plotHeight;
            _samples[i] = new Point(x, y);
        }

        for (var i = 0; i < SampleCount - 1; i++)
            context.DrawLine(_curvePen, _samples[i], _samples[i + 1]);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unconstrained axis falls back to a 48 by 16 thumbnail; a constrained axis takes all
        // the space offered.
        double w = double.IsInfinity(availableSize.Width) ? 48.0 : availableSize.Width;
        double h = double.IsInfinity(availableSize.Height) ? 16.0 : availableSize.Height;
        return new Size(w, h);
    }
}
