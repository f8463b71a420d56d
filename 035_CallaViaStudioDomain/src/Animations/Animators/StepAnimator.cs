namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Ступенчатый аниматор: значение переключается на конечное только в конце кадра.
    /// </summary>
    public sealed class StepAnimator<T> : Animator<T>
    {
        public static StepAnimator<T> Instance { get; } = new StepAnimator<T>();

        /// <summary>
        /// Switches only at progress 1 or beyond, so every earlier frame keeps the start value.
        /// </summary>
        public override T Interpolate(float progress, T from, T to) => progress >= 1f ? to : from;
    }
}
