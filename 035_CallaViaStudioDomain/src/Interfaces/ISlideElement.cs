/*
 * Defines what each slide element provides: drawing, bounds, point hit testing, moving, scaling
 * about a center, and selection-rectangle tests, all in Avalonia geometry types.
 */
using Avalonia;
using Avalonia.Media;

namespace CallaVia.Studio.Domain.Interfaces;

public interface ISlideElement
{
    string Id { get; set; }
    bool IsVisible { get; set; }
    int ZIndex { get; set; }
    bool IsIncludedInCapture { get; set; }
    
    void Draw(DrawingContext context, bool isSelected);
    Rect GetBounds();
    bool HitTest(Point point);
    void Move(Vector delta);
    void Scale(Point center, double scaleFactor);
    bool Intersects(Rect selectionRect);
}
