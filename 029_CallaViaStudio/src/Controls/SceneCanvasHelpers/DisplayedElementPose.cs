using Avalonia;
using Rect2D = CallaVia.Studio.Domain.Rect2D;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Displayed pose of a scene element: its authored bounds, its on-screen
/// bounds, its rotation in degrees and its visibility.
/// </summary>
internal readonly record struct DisplayedElementPose(
    Rect2D AuthoredBounds,
    Rect2D Bounds,
    float Rotation,
    bool Visible)
{
    /// <summary>
    /// Maps a screen point into the element's unrotated authored coordinate space.
    /// </summary>
    public Point ToAuthoredPoint(Point point)
    {
        var delta = ToAuthoredDelta(new Vector(point.X - Bounds.Center.X, point.Y - Bounds.Center.Y));
        return new Point(
            AuthoredBounds.Center.X + delta.X,
            AuthoredBounds.Center.Y + delta.Y);
    }

    /// <summary>
    /// Converts a screen-space vector from this displayed pose's center into its
    /// unrotated authored-size coordinate basis. Degenerate displayed dimensions
    /// suppress their axis rather than exposing NaN/infinity.
    /// </summary>
    public Vector ToAuthoredDelta(Vector delta)
    {
        // Rotating by the negative angle undoes the displayed rotation around the center.
        var inverseRadians = -Rotation * Math.PI / 180d;
        var cos = Math.Cos(inverseRadians);
        var sin = Math.Sin(inverseRadians);
        // After unrotating, each axis is scaled by authored/displayed size; for example, with
        // authored width 200 and displayed width 100, a delta of 10 becomes 20.
        return new Vector(
            Bounds.Width > 0 ? (delta.X * cos - delta.Y * sin) *
                AuthoredBounds.Width / Bounds.Width : 0,
            Bounds.Height > 0 ? (delta.X * sin + delta.Y * cos) *
                AuthoredBounds.Height / Bounds.Height : 0);
    }

    /// <summary>Tests whether a screen point lies inside the rotated displayed bounds.</summary>
    public bool Contains(Point point)
    {
        // A bounds value of NaN or zero fails the > 0 checks, so a degenerate or hidden element
        // never matches a hit test.
        if (!Visible || !(Bounds.Width > 0) || !(Bounds.Height > 0) ||
            !double.IsFinite(Bounds.Width) || !double.IsFinite(Bounds.Height)) return false;
        var inverseRadians = -Rotation * Math.PI / 180d;
        var cos = Math.Cos(inverseRadians);
        var sin = Math.Sin(inverseRadians);
        var vector = point - new Point(Bounds.Center.X, Bounds.Center.Y);
        // The point is compared in the unrotated frame against half-extents, and points on the
        // edge count as inside.
        return Math.Abs(vector.X * cos - vector.Y * sin) <= Bounds.Width / 2 &&
            Math.Abs(vector.X * sin + vector.Y * cos) <= Bounds.Height / 2;
    }

    public Rect2D AxisAlignedBounds
    {
        get
        {
            var radians = Rotation * Math.PI / 180d;
            var cos = Math.Abs(Math.Cos(radians));
            var sin = Math.Abs(Math.Sin(radians));
            // The box that encloses the rotated rectangle; for example, a 100x50 rectangle at 90
            // degrees gives 50x100, and at 45 degrees about 106x106.
            var width = Bounds.Width * cos + Bounds.Height * sin;
            var height = Bounds.Width * sin + Bounds.Height * cos;
            return new Rect2D(Bounds.Center.X - width / 2, Bounds.Center.Y - height / 2,
                width, height);
        }
    }
}
