/*
 * Blends colours by converting RGB channels from sRGB to linear light, interpolating there and
 * converting back, while alpha blends directly.
 */
namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор для цветов. Интерполирует в линейном пространстве для корректного смешивания.
    /// </summary>
    public sealed class ColorRgbaAnimator : Animator<ColorRgba>
    {
        public static ColorRgbaAnimator Instance { get; } = new ColorRgbaAnimator();

        public override ColorRgba Interpolate(float p, ColorRgba a, ColorRgba b)
        {
            float ar = SrgbToLinear(a.R);
            float ag = SrgbToLinear(a.G);
            float ab = SrgbToLinear(a.B);
            float br = SrgbToLinear(b.R);
            float bg = SrgbToLinear(b.G);
            float bb = SrgbToLinear(b.B);

            float rLinear = ar + (br - ar) * p;
            float gLinear = ag + (bg - ag) * p;
            float bLinear = ab + (bb - ab) * p;
            // Alpha is not gamma-encoded, so it is interpolated on its raw 0–255 value.
            float aNorm = (a.A + (b.A - a.A) * p) / 255f;

            return new ColorRgba(
                LinearToSrgb(rLinear),
                LinearToSrgb(gLinear),
                LinearToSrgb(bLinear),
                (byte)Math.Clamp(MathF.Round(aNorm * 255f), 0f, 255f));
        }

        private static float SrgbToLinear(byte channel)
        {
            float c = channel / 255f;
            // Standard sRGB decoding: a linear segment near black and a 2.4 power curve above
            // 0.04045.
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        private static byte LinearToSrgb(float linear)
        {
            // Clamping first keeps Pow from getting a negative base when progress leaves 0..1.
            linear = Math.Clamp(linear, 0f, 1f);
            var srgb = linear <= 0.0031308f
                ? linear * 12.92f
                : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;
            // Example: black to white at progress 0.5 gives linear 0.5, which encodes to about
            // 0.735 and rounds to 188, not 128.
            return (byte)Math.Clamp(MathF.Round(srgb * 255f), 0f, 255f);
        }
    }
}
