using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Draws a dot under every touch contact the canvas shows, keyed by pointer id. Read-only: it
/// never takes pointer input.
/// </summary>
internal sealed class TouchContactOverlay : ICanvasOverlay
{
    private const double Radius = 18;
    private static readonly ImmutableSolidColorBrush Fill = new(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
    private static readonly ImmutablePen Outline = new(new ImmutableSolidColorBrush(Color.FromArgb(0xAA, 0x00, 0x00, 0x00)), 1.5);
    private readonly Dictionary<int, Point> _contacts = [];

    public bool IsActive { get; set; } = true;
    public int ZOrder => 90;
    public int Count => _contacts.Count;

    public void Show(int pointerId, Point position) => _contacts[pointerId] = position;

    /// <summary>Moves a shown contact; false when the pointer has no dot.</summary>
    public bool Update(int pointerId, Point position)
    {
        if (!_contacts.ContainsKey(pointerId)) return false;
        _contacts[pointerId] = position;
        return true;
    }

    public void Hide(int pointerId) => _contacts.Remove(pointerId);

    public void HideAll() => _contacts.Clear();

    public void Render(DrawingContext ctx, Size canvasSize)
    {
        if (!IsActive) return;
        foreach (var position in _contacts.Values)
            ctx.DrawEllipse(Fill, Outline, position, Radius, Radius);
    }

    public bool OnPointerPressed(PointerPressedEventArgs e, Point position) => false;
    public bool OnPointerMoved(PointerEventArgs e, Point position) => false;
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position) => false;
}
