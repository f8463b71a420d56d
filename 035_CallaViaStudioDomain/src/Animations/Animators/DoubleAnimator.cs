namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для значений типа double.
    /// </summary>
    public sealed class DoubleAnimator : Animator<double>
    {
        public static DoubleAnimator Instance { get; } = new DoubleAnimator();

        /// <summary>
        /// Progress is a float, so it is widened before the multiply.
        /// </summary>
        public override double Interpolate(float p, double a, double b) => a + (b - a) * p;
    }
}
