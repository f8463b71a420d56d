/*
 * Multiplies the range in double rather than float and rounds with Math.Round, ties going to the
 * even integer.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для значений типа long.
    /// </summary>
    public sealed class Int64Animator : Animator<long>
    {
        public static Int64Animator Instance { get; } = new Int64Animator();

        public override long Interpolate(float p, long a, long b)
            => (long)Math.Round(a + (double)(b - a) * p);
    }
}
