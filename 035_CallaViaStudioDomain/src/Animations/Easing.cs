/*
 * Maps a progress value through the curve selected by EasingType, computing short curves inline in
 * the switch and longer ones in private helpers, with CssEase handed to SplineEasing.Default.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

public static class Easing
{
    private const float HalfPI = MathF.PI / 2f;

    /// <summary>
    /// Unlisted type values take the smoothstep formula, e.g. p = 0.25 gives 0.0625 × 2.5 =
    /// 0.15625.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Apply(EasingType type, float p) => type switch
    {
        EasingType.Linear => p,
        EasingType.SmoothStep => p * p * (3f - 2f * p),
        EasingType.CubicIn => p * p * p,
        EasingType.CubicOut => CubicOut(p),
        EasingType.CubicInOut => p < 0.5f ? 4f * p * p * p : 0.5f * ((2f * p - 2f) * (2f * p - 2f) * (2f * p - 2f)) + 1f,
        EasingType.SineIn => MathF.Sin((p - 1f) * HalfPI) + 1f,
        EasingType.SineOut => MathF.Sin(p * HalfPI),
        EasingType.SineInOut => 0.5f * (1f - MathF.Cos(p * MathF.PI)),
        EasingType.QuadraticIn => p * p,
        EasingType.QuadraticOut => -(p * (p - 2f)),
        EasingType.QuadraticInOut => p < 0.5f ? 2f * p * p : -2f * p * p + 4f * p - 1f,
        EasingType.ExponentialIn => p == 0f ? 0f : MathF.Pow(2f, 10f * (p - 1f)),
        EasingType.ExponentialOut => p == 1f ? 1f : 1f - MathF.Pow(2f, -10f * p),
        EasingType.ExponentialInOut => ExponentialInOut(p),
        EasingType.BackOut => BackOut(p),
        EasingType.BounceOut => BounceOut(p),
        EasingType.ElasticOut => ElasticOut(p),
        EasingType.CssEase => SplineEasing.Default.Ease(p),
        _ => p * p * (3f - 2f * p)
    };

    private static float CubicOut(float p)
    {
        float f = p - 1f;
        return f * f * f + 1f;
    }

    private static float ExponentialInOut(float p)
    {
        return p < 0.5f
            ? 0.5f * MathF.Pow(2f, 20f * p - 10f)
            : -0.5f * MathF.Pow(2f, -20f * p + 10f) + 1f;
    }

    /// <summary>
    /// For p = 0.5, f = 0.5 gives 0.125 − 0.5 × sin(π/2) = −0.375, so the result is 1.375,
    /// overshooting 1 mid-leg.
    /// </summary>
    private static float BackOut(float p)
    {
        float f = 1f - p;
        return 1f - (f * f * f - f * MathF.Sin(f * MathF.PI));
    }

    /// <summary>
    /// Four quadratic arcs; the first reaches about 1 at p = 1/2.75 and the last gives 10.8 − 20.52
    /// + 10.72 = 1 at p = 1.
    /// </summary>
    private static float BounceOut(float p)
    {
        return p switch
        {
            < 1f / 2.75f => 121f * p * p / 16f,
            < 2f / 2.75f => 9.075f * p * p - 9.9f * p + 3.4f,
            < 0.9f => 12.066481994459833f * p * p - 19.635458391736925f * p + 8.898060941828255f,
            _ => 10.8f * p * p - 20.52f * p + 10.72f
        };
    }

    /// <summary>
    /// The 2^(−10p) factor shrinks the sine's swing, to under 1/1024 of full amplitude at p = 1.
    /// </summary>
    private static float ElasticOut(float p)
    {
        return MathF.Sin(-20.420353f * (p + 1f)) * MathF.Pow(2f, -10f * p) + 1f;
    }
}
