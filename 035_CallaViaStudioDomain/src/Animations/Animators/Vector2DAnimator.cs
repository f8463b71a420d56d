/*
 * Interpolates a vector component by component, so direction and length change together, e.g.
 * (1,0)→(0,1) gives (0.5,0.5) halfway.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор вектора.
    /// </summary>
    public sealed class Vector2DAnimator : Animator<Vector2D>
    {
        public static Vector2DAnimator Instance { get; } = new Vector2DAnimator();

        public override Vector2D Interpolate(float p, Vector2D a, Vector2D b)
            => new Vector2D(a.X + (b.X - a.X) * p, a.Y + (b.Y - a.Y) * p);
    }
}
