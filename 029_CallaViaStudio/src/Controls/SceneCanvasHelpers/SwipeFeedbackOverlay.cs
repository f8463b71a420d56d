/*
 * Shows a centred pill during a swipe, with an arrow for the navigation direction and a bar that
 * fills with gesture progress. Show resolves the theme brushes and turns the overlay on. Update
 * changes only the direction and progress of an already shown overlay. Hide clears everything, so
 * Render draws nothing until the next Show.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Feedback for an active swipe/drag.
/// </summary>
internal sealed class SwipeFeedbackOverlay : ICanvasOverlay
{
    private const double IndicatorWidth = 104;
    private const double IndicatorHeight = 44;
    private const double ArrowHalfWidth = 14;
    private const double ArrowHalfHeight = 8;
    private const double ProgressInset = 12;
    private const double ProgressHeight = 3;

    private IBrush? _surfaceBrush;
    private IBrush? _accentBrush;
    private Pen? _accentPen;
    private GestureNavigationResult _navigation;
    private double _progress;

    public bool IsActive { get; set; }

    public int ZOrder => 80;

    internal void Show(
        GestureNavigationResult navigation,
        double progress)
    {
        // Brushes are looked up again on each Show, so they follow the current theme variant. If
        // either key is missing, the overlay hides instead of drawing with half its brushes.
        if (!TryResolveThemeBrush("SurfaceColor", out _surfaceBrush) ||
            !TryResolveThemeBrush("PrimaryColor", out _accentBrush))
        {
            Hide();
            return;
        }

        _accentPen = new Pen(_accentBrush, 2);
        _navigation = navigation;
        // Clamping keeps out-of-range input from drawing the bar wider than its track or with
        // negative width.
        _progress = Math.Clamp(progress, 0, 1);
        IsActive = true;
    }

    internal void Update(GestureNavigationResult navigation, double progress)
    {
        // Move events never revive a hidden overlay.
        if (!IsActive)
            return;

        _navigation = navigation;
        _progress = Math.Clamp(progress, 0, 1);
    }

    internal void Hide()
    {
        // Clearing the brushes as well as the flag makes Render return early even if IsActive is
        // later set to true directly.
        IsActive = false;
        _navigation = GestureNavigationResult.None;
        _progress = 0;
        _surfaceBrush = null;
        _accentBrush = null;
        _accentPen = null;
    }

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        // A None navigation draws nothing even while active.
        if (!IsActive ||
            _surfaceBrush is null ||
            _accentBrush is null ||
            _accentPen is null ||
            _navigation is GestureNavigationResult.None ||
            canvasSize.Width <= 0 ||
            canvasSize.Height <= 0)
        {
            return;
        }

        double x = (canvasSize.Width - IndicatorWidth) / 2;
        double y = (canvasSize.Height - IndicatorHeight) / 2;
        var indicator = new Rect(x, y, IndicatorWidth, IndicatorHeight);
        // The corner radius equals ProgressInset, 12, on the 104 by 44 box.
        ctx.DrawRectangle(
            _surfaceBrush,
            _accentPen,
            indicator,
            ProgressInset,
            ProgressInset);

        // PreviousSlide points left, and every other result points right.
        int direction = _navigation == GestureNavigationResult.PreviousSlide
            ? -1
            : 1;
        // The arrow sits 3 above centre. Its shaft is 28 wide, and the two head strokes run 8 back
        // and 8 up or down from the tip.
        var center = new Point(indicator.Center.X, indicator.Center.Y - 3);
        var tip = new Point(
            center.X + direction * ArrowHalfWidth,
            center.Y);
        var tail = new Point(
            center.X - direction * ArrowHalfWidth,
            center.Y);
        ctx.DrawLine(_accentPen, tail, tip);
        ctx.DrawLine(
            _accentPen,
            tip,
            new Point(tip.X - direction * 8, tip.Y - 8));
        ctx.DrawLine(
            _accentPen,
            tip,
            new Point(tip.X - direction * 8, tip.Y + 8));

        // Example: the track is 104 - 24 = 80 wide, so progress 0.5 draws a 40-wide bar starting
        // 12 in from the left and 12 above the bottom edge.
        const double maxProgressWidth = IndicatorWidth - ProgressInset * 2;
        double progressWidth = maxProgressWidth * _progress;
        ctx.DrawRectangle(
            _accentBrush,
            null,
            new Rect(
                x + ProgressInset,
                indicator.Bottom - ProgressInset,
                progressWidth,
                ProgressHeight),
            ProgressHeight / 2,
            ProgressHeight / 2);
    }

    public bool OnPointerPressed(
        PointerPressedEventArgs e,
        Point position) => false;

    public bool OnPointerMoved(
        PointerEventArgs e,
        Point position) => false;

    public bool OnPointerReleased(
        PointerReleasedEventArgs e,
        Point position) => false;

    private static bool TryResolveThemeBrush(
        string key,
        out IBrush? brush)
    {
        // Looks the key up in the application resources for the current theme variant. A Color
        // resource is wrapped in a new SolidColorBrush, and any other type counts as not found.
        brush = null;
        Avalonia.Application? application = Avalonia.Application.Current;
        if (application is null ||
            !application.Resources.TryGetResource(
                key,
                application.ActualThemeVariant,
                out object? resource))
        {
            return false;
        }

        brush = resource switch
        {
            IBrush resolved => resolved,
            Avalonia.Media.Color color => new SolidColorBrush(color),
            _ => null
        };
        return brush is not null;
    }
}
