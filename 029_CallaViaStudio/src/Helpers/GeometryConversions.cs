/*
 * Extension methods that copy the X, Y, Width and Height fields between the domain's point,
 * rectangle, vector and size types and their Avalonia equivalents, with one method per direction
 * for each type and no scaling or rounding between the two.
 */
using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Helpers;

public static class GeometryConversions
{
    public static Avalonia.Point ToAvalonia(this Point2D p) => new(p.X, p.Y);
    public static Avalonia.Rect ToAvalonia(this Rect2D r) => new(r.X, r.Y, r.Width, r.Height);
    public static Avalonia.Vector ToAvalonia(this Vector2D v) => new(v.X, v.Y);
    public static Avalonia.Size ToAvalonia(this Size2D s) => new(s.Width, s.Height);

    public static Point2D ToDomain(this Avalonia.Point p) => new(p.X, p.Y);
    public static Rect2D ToDomain(this Avalonia.Rect r) => new(r.X, r.Y, r.Width, r.Height);
    public static Vector2D ToDomain(this Avalonia.Vector v) => new(v.X, v.Y);
    public static Size2D ToDomain(this Avalonia.Size s) => new(s.Width, s.Height);
}
