/*
 * Provides an interactive editor for a cubic Bezier easing curve that runs from (0,0) to (1,1) and
 * has two movable control points, First and Second. Render converts normalized points to pixels
 * through Pixel, then draws the guide lines, a sampled curve and the two handle dots. A left press
 * near a handle captures the pointer, and each move converts the position back to normalized space
 * and applies it through SetHandle, which raises CurveChanged. Losing capture in the middle of a
 * drag restores the points saved at press. Arrow keys nudge the selected handle, and Tab switches
 * which handle is selected.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Animation;

public sealed class AnimationBezierEditor : Control
{
    public static readonly StyledProperty<Point> FirstProperty = AvaloniaProperty.Register<AnimationBezierEditor, Point>(nameof(First), new Point(.33, .33));
    public static readonly StyledProperty<Point> SecondProperty = AvaloniaProperty.Register<AnimationBezierEditor, Point>(nameof(Second), new Point(.67, .67));
    public static readonly StyledProperty<IBrush?> GuideBrushProperty = AvaloniaProperty.Register<AnimationBezierEditor, IBrush?>(nameof(GuideBrush), Brushes.Gray);
    public static readonly StyledProperty<IBrush?> CurveBrushProperty = AvaloniaProperty.Register<AnimationBezierEditor, IBrush?>(nameof(CurveBrush), Brushes.MediumPurple);
    public Point First { get => GetValue(FirstProperty); set => SetValue(FirstProperty, value); }
    public Point Second { get => GetValue(SecondProperty); set => SetValue(SecondProperty, value); }
    public IBrush? GuideBrush { get => GetValue(GuideBrushProperty); set => SetValue(GuideBrushProperty, value); }
    public IBrush? CurveBrush { get => GetValue(CurveBrushProperty); set => SetValue(CurveBrushProperty, value); }
    public event EventHandler? CurveChanged;
    /// <summary>
    /// _pointer is the pointer that owns the current drag, or null when no drag is active; _handle
    /// is 0 when no handle is selected, 1 for First and 2 for Second.
    /// </summary>
    private IPointer? _pointer;
    private int _handle;
    private Point _oldFirst, _oldSecond;
    static AnimationBezierEditor() => AffectsRender<AnimationBezierEditor>(FirstProperty, SecondProperty, GuideBrushProperty, CurveBrushProperty);
    public AnimationBezierEditor() { Focusable = true; ClipToBounds = true; Width = 300; Height = 180; }
    /// <summary>
    /// Leaves a 24-pixel margin on every side and flips Y so that larger values sit higher; for
    /// example, in 300x180 bounds the point (0.5,0.5) maps to (150,90).
    /// </summary>
    private Point Pixel(Point normalized) => new(24 + normalized.X * (Bounds.Width - 48), Bounds.Height - 24 - normalized.Y * (Bounds.Height - 48));
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        Pen guide = new(GuideBrush, 1), curve = new(CurveBrush, 2);
        var start = Pixel(new(0, 0)); var end = Pixel(new(1, 1));
        context.DrawLine(guide, start, end); context.DrawLine(guide, start, Pixel(First)); context.DrawLine(guide, end, Pixel(Second));
        var previous = start;
        // Draws 80 straight segments of B(t); because the endpoints are fixed at (0,0) and (1,1),
        // the end term reduces to t cubed and the start term drops out.
        for (var i = 1; i <= 80; i++)
        {
            var t = i / 80.0; var inverse = 1 - t;
            var point = Pixel(new(3 * inverse * inverse * t * First.X + 3 * inverse * t * t * Second.X + t * t * t,
                3 * inverse * inverse * t * First.Y + 3 * inverse * t * t * Second.Y + t * t * t));
            context.DrawLine(curve, previous, point); previous = point;
        }
        context.DrawEllipse(CurveBrush, null, Pixel(First), 6, 6); context.DrawEllipse(CurveBrush, null, Pixel(Second), 6, 6);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left press can start a drag, and only while no other pointer is already dragging.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || _pointer is not null) return;
        var position = e.GetPosition(this); var first = Distance(position, Pixel(First)); var second = Distance(position, Pixel(Second));
        // Distance returns a squared value, so this test rejects presses farther than 22 pixels
        // from both handles.
        if (Math.Min(first, second) > 22 * 22) return;
        // The saved points let capture loss revert the drag; when both handles are equally close,
        // First wins.
        _oldFirst = First; _oldSecond = Second; _handle = first <= second ? 1 : 2; _pointer = e.Pointer;
        e.Pointer.Capture(this); Focus(); e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!Equals(e.Pointer, _pointer)) return;
        var position = e.GetPosition(this);
        // X is clamped to [0,1] and Y to [-1,2], so the curve can overshoot vertically;
        // Math.Max(1, ...) keeps the divisor positive when the bounds are smaller than the
        // margins.
        var point = new Point(Math.Clamp((position.X - 24) / Math.Max(1, Bounds.Width - 48), 0, 1), Math.Clamp((Bounds.Height - 24 - position.Y) / Math.Max(1, Bounds.Height - 48), -1, 2));
        SetHandle(point); e.Handled = true;
    }
    private void SetHandle(Point point)
    {
        // Neither handle's X can pass the other's, so First.X stays less than or equal to
        // Second.X.
        if (_handle == 1) First = point.WithX(Math.Min(point.X, Second.X));
        else Second = point.WithX(Math.Max(point.X, First.X));
        CurveChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// _pointer is cleared before capture is released, so the capture-lost event that follows fails
    /// the match check and the new points are kept.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { base.OnPointerReleased(e); if (!Equals(e.Pointer, _pointer)) return; _pointer = null; e.Pointer.Capture(null); e.Handled = true; }
    /// <summary>
    /// Runs only when capture ends while the drag is still active, such as after Escape, and
    /// restores the points saved at press.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); if (!Equals(e.Pointer, _pointer)) return; _pointer = null; First = _oldFirst; Second = _oldSecond; CurveChanged?.Invoke(this, EventArgs.Empty); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e); if (e.Key == Key.Tab) { _handle = _handle == 1 ? 2 : 1; return; }
        if (e.Key == Key.Escape && _pointer is not null) { _pointer.Capture(null); e.Handled = true; return; }
        var delta = e.Key switch { Key.Left => new Point(-.01, 0), Key.Right => new Point(.01, 0), Key.Up => new Point(0, .01), Key.Down => new Point(0, -.01), _ => default };
        if (delta == default) return;
        // Before any press or Tab, no handle is selected, so the arrow keys act on First.
        if (_handle == 0) _handle = 1;
        // Each arrow key moves the handle by 0.01 within the same ranges used for dragging.
        var point = _handle == 1 ? First : Second; SetHandle(new Point(Math.Clamp(point.X + delta.X, 0, 1), Math.Clamp(point.Y + delta.Y, -1, 2))); e.Handled = true;
    }
    private static double Distance(Point first, Point second) => Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2);
}
