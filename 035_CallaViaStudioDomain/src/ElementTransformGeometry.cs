/*
 * Converts element rectangles and points between the authored pose and the visible rotated pose.
 * Rotation is in degrees, and the pivot is a fraction of the bounds, 0..1 on each axis, with the
 * center at (0.5, 0.5). CenteredRotationBounds shifts a rectangle so that rotating it about its
 * own center lands where rotating the original about the pivot would. AuthoredRotationBounds
 * applies the opposite shift. ToAuthoredPoint undoes the pivot rotation for a single point.
 */
namespace CallaVia.Studio.Domain;

/// <summary>
/// Rotation+pivot geometry for element transforms.
/// </summary>
public static class ElementTransformGeometry
{
    public static Point2D CenterPivot { get; } = new(0.5, 0.5);

    public static (float Sin, float Cos) NativeRotationComponents(float rotation)
    {
        // Zero returns exact identity components rather than rounded float results.
        if (rotation == 0f) return (0f, 1f);
        float radians = rotation * (float)(Math.PI / 180.0);
        return (MathF.Sin(radians), MathF.Cos(radians));
    }

    public static Point2D ValidatePivot(Point2D pivot)
    {
        // NaN, infinities and values outside 0..1 are all rejected. A valid pivot is returned
        // unchanged, so the call can be used inline.
        if (!double.IsFinite(pivot.X) || !double.IsFinite(pivot.Y) ||
            pivot.X < 0d || pivot.X > 1d || pivot.Y < 0d || pivot.Y > 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(pivot),
                "Rotation pivot must be normalized finite coordinates in 0..1.");
        }
        return pivot;
    }

    public static Point2D RotationOrigin(Rect2D bounds, Point2D pivot)
        => new(bounds.X + bounds.Width * pivot.X, bounds.Y + bounds.Height * pivot.Y);

    /// <summary>Maps a visible/world vertex back into the authored/local render-surface pose.</summary>
    public static Point2D ToAuthoredPoint(Point2D point, Rect2D bounds, Point2D pivot, double rotation)
    {
        if (rotation == 0d) return point;
        var origin = RotationOrigin(bounds, pivot);
        double x = point.X - origin.X;
        double y = point.Y - origin.Y;
        // Negating the angle applies the inverse rotation about the same origin.
        double radians = -rotation * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new Point2D(origin.X + x * cos - y * sin, origin.Y + x * sin + y * cos);
    }

    /// <summary>
    /// Returns an authored local render surface whose center-pivot transform
    /// has the requested visible/world <paramref name="centeredBounds"/>.
    /// </summary>
    public static Rect2D AuthoredRotationBounds(Rect2D centeredBounds, Point2D pivot, double rotation)
    {
        var shifted = CenteredRotationBounds(centeredBounds, pivot, rotation);
        // Mirroring the shifted position about the requested position subtracts the shift rather
        // than adding it.
        return new Rect2D(2 * centeredBounds.X - shifted.X, 2 * centeredBounds.Y - shifted.Y,
            centeredBounds.Width, centeredBounds.Height);
    }

    /// <summary>
    /// Removes only the center-pivot projection shift from non-center pivots.
    /// Optional pixel scales are applied to the shift and divided out of the result.
    /// </summary>
    public static Rect2D CenteredRotationBounds(
        Rect2D bounds,
        Point2D pivot,
        double rotation,
        double pixelScaleX = 1d,
        double pixelScaleY = 1d)
    {
        // With no rotation or a center pivot the shift is zero. The scale check is skipped in
        // these cases.
        if (rotation == 0d || pivot == CenterPivot) return bounds;
        if (pixelScaleX <= 0 || pixelScaleY <= 0 || !double.IsFinite(pixelScaleX) || !double.IsFinite(pixelScaleY))
            throw new ArgumentOutOfRangeException(nameof(pixelScaleX));
        // Example: width 100 with pivot (1, 0.5) gives deltaX 50 and deltaY 0. At 90°, cos is 0
        // and sin is 1, so X moves by +50 and Y by -50.
        double deltaX = bounds.Width * (pivot.X - 0.5) * pixelScaleX;
        double deltaY = bounds.Height * (pivot.Y - 0.5) * pixelScaleY;
        double radians = rotation * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new Rect2D(
            bounds.X + (deltaX - deltaX * cos + deltaY * sin) / pixelScaleX,
            bounds.Y + (deltaY - deltaX * sin - deltaY * cos) / pixelScaleY,
            bounds.Width, bounds.Height);
    }
}
