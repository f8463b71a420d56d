/*
 * Extends Avalonia rectangles with a helper that returns their center point.
 */
using Avalonia;

namespace CallaVia.Studio.Controls;

public static class RectExtensions
{
    /// <summary>
    /// Example: X=10, Width=4, Y=0, Height=6 gives the point (12, 3).
    /// </summary>
    public static Point Center(this Rect r) =>
        new(r.X + r.Width / 2, r.Y + r.Height / 2);
}
