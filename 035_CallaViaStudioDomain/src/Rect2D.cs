namespace CallaVia.Studio.Domain;

/// <summary>
/// Double-precision axis-aligned rectangle (top-left origin, Y down).
/// </summary>
public readonly record struct Rect2D(double X, double Y, double Width, double Height)
{
    public static Rect2D Empty { get; } = default;

    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public Point2D Center => new(X + Width / 2d, Y + Height / 2d);

    /// <summary>Edges are inclusive.</summary>
    public bool Contains(Point2D p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>Rectangles that only share an edge do not intersect.</summary>
    public bool Intersects(Rect2D r) => r.X < Right && X < r.Right && r.Y < Bottom && Y < r.Bottom;
}
