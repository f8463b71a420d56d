namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для значений типа float.
    /// </summary>
    public sealed class FloatAnimator : Animator<float>
    {
        public static FloatAnimator Instance { get; } = new FloatAnimator();

        /// <summary>
        /// Not clamped, so overshooting easings extrapolate.
        /// </summary>
        public override float Interpolate(float p, float a, float b) => a + (b - a) * p;
    }
}
