/*
 * Stateless 2D helpers for touch gestures: distance, midpoint, centroid, the bearing between two
 * points, and a pinch scale ratio from two distances.
 */
namespace CallaVia.Studio.Domain.Input;

/// <summary>Pure geometry helpers for multi-touch logical pixel coordinates.</summary>
public static class GestureMath
{
    public static double Distance(Point2D a, Point2D b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static Point2D Midpoint(Point2D a, Point2D b) => new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    public static Point2D Centroid(ReadOnlySpan<Point2D> points)
    {
        if (points.Length == 0)
        {
            // With no points this returns the origin instead of dividing by zero.
            return default;
        }

        double sumX = 0, sumY = 0;
        for (int i = 0; i < points.Length; i++)
        {
            sumX += points[i].X;
            sumY += points[i].Y;
        }
        return new Point2D(sumX / points.Length, sumY / points.Length);
    }

    public static double AngleDegrees(Point2D a, Point2D b)
    {
        var dx = a.X - b.X;
        // Y is negated so that a point directly above b gives 0 and one directly to its right
        // gives 90, since Atan2 takes dx first.
        var dy = -(a.Y - b.Y);
        // Adding 360 before the modulo maps negative Atan2 results into the range 0 to 360.
        return (Math.Atan2(dx, dy) * (180.0 / Math.PI) + 360.0) % 360.0;
    }

    public static double Scale(double initialDistance, double currentDistance)
    {
        // A starting distance below 1e-10 returns 1, meaning no scaling, instead of dividing by
        // nearly zero.
        if (initialDistance < 1e-10) return 1.0;
        return currentDistance / initialDistance;
    }
}
