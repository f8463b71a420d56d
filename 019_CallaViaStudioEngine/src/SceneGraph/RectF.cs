/*
 * Immutable float rectangle: X and Y give the origin, Width and Height the size, and Right and
 * Bottom are derived as origin plus size, so they are never stored separately.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct RectF : IEquatable<RectF>
{
    public readonly float X, Y, Width, Height;

    public RectF(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public float Right => X + Width;
    public float Bottom => Y + Height;
    public override string ToString() => $"RectF({X}, {Y}, {Width}x{Height})";
}
