// Stand-in for Avalonia.Controls.PanAndZoom's ZoomBorder (no build of it for Avalonia 12 is served): a border whose child is panned by dragging with the pan button and zoomed about the pointer with the wheel, within the zoom limits.
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Avalonia.Controls.PanAndZoom;

public enum StretchMode { None, Fill, Uniform, UniformToFill }

public enum ButtonName { Left, Right, Middle }

public class ZoomBorder : Border
{
    private Matrix _matrix = Matrix.Identity;
    private Point? _panStart;
    private bool _fitted;

    /// <summary>
    /// These are plain properties here, unlike PanAndZoom, where Stretch, EnablePan, PanButton,
    /// ZoomSpeed and the zoom limits are Avalonia styled properties that styles and bindings can
    /// set; setting one here does not refit or redraw the child.
    /// </summary>
    public StretchMode Stretch { get; set; } = StretchMode.Uniform;
    public bool EnablePan { get; set; } = true;
    public bool EnableZoom { get; set; } = true;
    public ButtonName PanButton { get; set; } = ButtonName.Middle;
    public double ZoomSpeed { get; set; } = 1.2;
    public double MinZoomX { get; set; } = double.NegativeInfinity;
    public double MinZoomY { get; set; } = double.NegativeInfinity;
    public double MaxZoomX { get; set; } = double.PositiveInfinity;
    public double MaxZoomY { get; set; } = double.PositiveInfinity;

    public double ZoomX => _matrix.M11;
    public double ZoomY => _matrix.M22;

    /// <summary>Fits the child into the border as <see cref="Stretch"/> says.</summary>
    public void ResetMatrix()
    {
        _matrix = Matrix.Identity;
        if (Child is { } child && Stretch != StretchMode.None && child.DesiredSize.Width > 0 && child.DesiredSize.Height > 0)
        {
            var sx = Bounds.Width / child.DesiredSize.Width;
            var sy = Bounds.Height / child.DesiredSize.Height;
            var (zx, zy) = Stretch switch
            {
                StretchMode.Fill => (sx, sy),
                StretchMode.UniformToFill => (Math.Max(sx, sy), Math.Max(sx, sy)),
                _ => (Math.Min(sx, sy), Math.Min(sx, sy)),
            };
            zx = Math.Clamp(zx, MinZoomX, MaxZoomX);
            zy = Math.Clamp(zy, MinZoomY, MaxZoomY);
            _matrix = Matrix.CreateScale(zx, zy);
        }
        Apply();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        if (!_fitted && finalSize.Width > 0 && finalSize.Height > 0)
        {
            _fitted = true;
            Dispatcher.UIThread.Post(ResetMatrix);
        }
        return size;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!EnableZoom || e.Delta.Y == 0) return;
        var factor = e.Delta.Y > 0 ? ZoomSpeed : 1 / ZoomSpeed;
        var zx = Math.Clamp(_matrix.M11 * factor, MinZoomX, MaxZoomX) / _matrix.M11;
        var zy = Math.Clamp(_matrix.M22 * factor, MinZoomY, MaxZoomY) / _matrix.M22;
        var p = e.GetPosition(this);
        _matrix = _matrix * Matrix.CreateTranslation(-p.X, -p.Y) * Matrix.CreateScale(zx, zy) * Matrix.CreateTranslation(p.X, p.Y);
        Apply();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!EnablePan || e.Handled) return;
        var props = e.GetCurrentPoint(this).Properties;
        var pressed = PanButton switch
        {
            ButtonName.Left => props.IsLeftButtonPressed,
            ButtonName.Right => props.IsRightButtonPressed,
            _ => props.IsMiddleButtonPressed,
        };
        if (!pressed) return;
        _panStart = e.GetPosition(this);
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_panStart is not { } start) return;
        var p = e.GetPosition(this);
        _matrix = _matrix * Matrix.CreateTranslation(p.X - start.X, p.Y - start.Y);
        _panStart = p;
        Apply();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_panStart is null) return;
        _panStart = null;
        e.Pointer.Capture(null);
    }

    private void Apply()
    {
        if (Child is not { } child) return;
        child.RenderTransformOrigin = RelativePoint.TopLeft;
        child.RenderTransform = new MatrixTransform(_matrix);
    }
}
