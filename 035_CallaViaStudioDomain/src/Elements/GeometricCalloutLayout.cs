/*
 * Callout geometry, valid only when its text bounds have positive width and height.
 */
namespace CallaVia.Studio.Domain.Elements;

public readonly record struct GeometricCalloutLayout(Point2D Anchor, Point2D ShelfStart, Point2D ShelfEnd, Rect2D TextBounds)
{
    public bool IsValid => TextBounds.Width > 0 && TextBounds.Height > 0;
}
