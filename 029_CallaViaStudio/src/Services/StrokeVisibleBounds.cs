using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>
/// Bounds of what is left of an erased stroke: the box around the points that no erase contour
/// covers, padded by the stroke's half-width like <see cref="StrokeProperties.ComputeBounds"/>.
/// </summary>
internal static class StrokeVisibleBounds
{
    internal static void Update(SceneElement element)
    {
        if (element.Properties is not StrokeProperties stroke) return;
        var points = stroke.Points.ToArray();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (var index = 0; index + 1 < points.Length; index += 2)
        {
            var point = new Point2D(points[index], points[index + 1]);
            // A point on the ink misses the hit test only when an erase contour covers it.
            if (!stroke.PreciseHitTest(point, element.Bounds)) continue;
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }
        // Fully erased: the bounds stay as they are.
        if (minX > maxX) return;
        var padding = stroke.GeometryPadding;
        element.Bounds = new Rect2D(
            minX - padding, minY - padding,
            Math.Max(1, maxX - minX + padding * 2),
            Math.Max(1, maxY - minY + padding * 2));
    }
}
