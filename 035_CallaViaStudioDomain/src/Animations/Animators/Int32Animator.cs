/*
 * Interpolates in float and rounds to nearest with ties going to even, so 0→5 at progress 0.5
 * yields 2, not 3.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для значений типа int.
    /// </summary>
    public sealed class Int32Animator : Animator<int>
    {
        public static Int32Animator Instance { get; } = new Int32Animator();

        public override int Interpolate(float p, int a, int b)
            => (int)MathF.Round(a + (b - a) * p);
    }
}
