using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Circle that shows the area a drawing, deleting or erasing tool covers under its pointer. It is
/// active while at least one pointer shows it; all pointers share one radius, colour and kind.
/// </summary>
internal sealed class ToolAreaOverlay : ICanvasOverlay
{
    private readonly Dictionary<int, Point> _positions = [];
    private double _radius;
    private Color _color;
    private ToolAreaIndicatorKind _kind;

    public bool IsActive
    {
        get => _positions.Count > 0;
        set { if (!value) _positions.Clear(); }
    }

    public int ZOrder => 95;

    public void ShowOrUpdate(int pointerId, Point position, double radius, Color color, ToolAreaIndicatorKind kind)
    {
        _positions[pointerId] = position;
        RefreshAppearance(radius, color, kind);
    }

    public void RefreshAppearance(double radius, Color color, ToolAreaIndicatorKind kind)
    {
        _radius = radius;
        _color = color;
        _kind = kind;
    }

    public bool TryGetPosition(int pointerId, out Point position) => _positions.TryGetValue(pointerId, out position);

    public void Hide(int pointerId) => _positions.Remove(pointerId);

    public void HideAll() => _positions.Clear();

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        if (_radius <= 0) return;
        // Erasers and deletion show an outline only, so the content under them stays visible;
        // drawing tools preview their stroke colour.
        var outlineOnly = _kind is ToolAreaIndicatorKind.Eraser or ToolAreaIndicatorKind.VectorEraser or ToolAreaIndicatorKind.Deletion;
        var pen = new Pen(new SolidColorBrush(outlineOnly ? _color : Color.FromArgb(0xC0, 0, 0, 0)), 1.5);
        IBrush? fill = outlineOnly ? null : new SolidColorBrush(Color.FromArgb((byte)(_color.A / 2), _color.R, _color.G, _color.B));
        foreach (var position in _positions.Values)
            ctx.DrawEllipse(fill, pen, position, _radius, _radius);
    }

    public bool OnPointerPressed(PointerPressedEventArgs e, Point position) => false;
    public bool OnPointerMoved(PointerEventArgs e, Point position) => false;
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position) => false;
}
