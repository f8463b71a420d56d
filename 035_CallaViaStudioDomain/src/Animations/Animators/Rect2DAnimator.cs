/*
 * Interpolates position and size as four independent linear channels; a rectangle going from
 * (0,0,10,10) to (10,0,30,10) is (5,0,20,10) at progress 0.5.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор границ прямоугольника.
    /// </summary>
    public sealed class Rect2DAnimator : Animator<Rect2D>
    {
        public static Rect2DAnimator Instance { get; } = new Rect2DAnimator();

        public override Rect2D Interpolate(float p, Rect2D a, Rect2D b)
            => new Rect2D(
                a.X + (b.X - a.X) * p,
                a.Y + (b.Y - a.Y) * p,
                a.Width + (b.Width - a.Width) * p,
                a.Height + (b.Height - a.Height) * p);
    }
}
