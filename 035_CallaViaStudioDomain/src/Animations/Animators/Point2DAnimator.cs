/*
 * Moves a point linearly by interpolating X and Y independently with the same progress, so it
 * travels along a straight line.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор точки.
    /// </summary>
    public sealed class Point2DAnimator : Animator<Point2D>
    {
        public static Point2DAnimator Instance { get; } = new Point2DAnimator();

        public override Point2D Interpolate(float p, Point2D a, Point2D b)
            => new Point2D(a.X + (b.X - a.X) * p, a.Y + (b.Y - a.Y) * p);
    }
}
