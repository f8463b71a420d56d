/*
 * Blends byte values in float and rounds to the nearest integer.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для значений типа byte.
    /// </summary>
    public sealed class ByteAnimator : Animator<byte>
    {
        public static ByteAnimator Instance { get; } = new ByteAnimator();

        public override byte Interpolate(float p, byte a, byte b)
        {
            float val = a + (b - a) * p;
            // Clamping keeps an overshoot, e.g. 0→255 at progress 1.5 giving 382.5, at 255 instead
            // of wrapping.
            return (byte)Math.Clamp(MathF.Round(val), 0f, 255f);
        }
    }
}
