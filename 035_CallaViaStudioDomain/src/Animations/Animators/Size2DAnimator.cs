/*
 * Interpolates width and height independently and linearly, without clamping, so 100×40 to 200×80
 * is 150×60 at progress 0.5.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор размеров.
    /// </summary>
    public sealed class Size2DAnimator : Animator<Size2D>
    {
        public static Size2DAnimator Instance { get; } = new Size2DAnimator();

        public override Size2D Interpolate(float p, Size2D a, Size2D b)
            => new Size2D(a.Width + (b.Width - a.Width) * p, a.Height + (b.Height - a.Height) * p);
    }
}
