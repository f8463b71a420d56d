/*
 * Merges an accumulated value with a new contribution relative to a shared base, choosing the rule
 * by type: floats multiply as ratios of the base, doubles add offsets from the base, and every
 * other type takes the latest contribution.
 */
namespace CallaVia.Studio.Domain.Animations;

using System.Runtime.CompilerServices;

/// <summary>
/// Per-property composition of concurrent animation contributions against the
/// same authored base value.
/// </summary>
public static class AnimationCompose
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T Combine<T>(T accumulated, T contribution, T baseValue)
        => Rule<T>.Instance.Combine(accumulated, contribution, baseValue);

    private interface ICompositionRule<T>
    {
        T Combine(T accumulated, T contribution, T baseValue);
    }

    private static class Rule<T>
    {
        /// <summary>
        /// As a static field of a generic class, this runs Resolve once per T and caches the rule.
        /// The (object) cast lets a concrete rule be returned as ICompositionRule&lt;T&gt;.
        /// </summary>
        public static readonly ICompositionRule<T> Instance = Resolve();

        private static ICompositionRule<T> Resolve()
        {
            if (typeof(T) == typeof(float))
            {
                return (ICompositionRule<T>)(object)new FloatMultiplyRule();
            }

            if (typeof(T) == typeof(double))
            {
                return (ICompositionRule<T>)(object)new DoubleAdditiveRule();
            }

            return new LastWinsRule<T>();
        }
    }

    private sealed class FloatMultiplyRule : ICompositionRule<float>
    {
        public float Combine(float accumulated, float contribution, float baseValue)
        {
            // A near-zero base makes the ratio meaningless, so the smaller value wins instead.
            if (Math.Abs(baseValue) < 0.000001f)
            {
                return Math.Min(accumulated, contribution);
            }

            // With base 1, accumulated 0.5 and contribution 0.8 the result is 0.4. With base 2,
            // accumulated 1 and contribution 1 it is 0.5.
            return accumulated * contribution / baseValue;
        }
    }

    private sealed class DoubleAdditiveRule : ICompositionRule<double>
    {
        /// <summary>
        /// With base 100, accumulated 130 and contribution 90, the result is 130 + (90 - 100) =
        /// 120.
        /// </summary>
        public double Combine(double accumulated, double contribution, double baseValue)
            => accumulated + (contribution - baseValue);
    }

    private sealed class LastWinsRule<T> : ICompositionRule<T>
    {
        public T Combine(T accumulated, T contribution, T baseValue) => contribution;
    }
}
