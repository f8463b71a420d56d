using System;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Solves a SMIL <c>calcMode="spline"</c> sample: given a normalized linear progress
/// x ∈ [0, 1], returns the eased progress y ∈ ℝ by inverting the x-component of an
/// authored cubic Bézier and evaluating it at parameter <c>t</c>.
///
/// Clamp x to the monotone Bézier domain, run inverse-Newton on u ∈ [0, 1] to recover the
/// parametric coordinate whose x is the authored sample, then sample the y
/// polynomial at u. The y component is unconstrained — overshoot is permitted.
/// </summary>
internal sealed class KeySpline
{
    private const float Accuracy = 1e-3f;
    private const float Fuzz = 1e-6f;

    private readonly float _x1, _y1, _x2, _y2;

    /// <summary>
    /// The handles are stored as given; nothing here checks that x1 and x2 lie in [0, 1].
    /// </summary>
    public KeySpline(float x1, float y1, float x2, float y2)
    {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
    }

    /// <summary>
    /// Maps a normalized linear progress <paramref name="linearProgress"/> through the
    /// authored Bézier and returns the eased progress. Identity at endpoints
    /// (0 → 0, 1 → 1); overshoot is preserved when handles push y outside [0, 1].
    /// </summary>
    public float GetSplineProgress(float linearProgress)
    {
        // Endpoints return exactly 0 and 1 without solving.
        if (linearProgress <= 0f) return 0f;
        if (linearProgress >= 1f) return 1f;

        // The parameter found for x is reused to sample y, which can overshoot [0, 1].
        float t = SolveParameterFromX(linearProgress);
        return GetBezierValue(_y1, _y2, t);
    }

    // Bézier polynomial in factored form: B(t) = 3·p1·t·(1-t)² + 3·p2·t²·(1-t) + t³.
    private static float GetBezierValue(float b, float c, float t)
    {
        // Computed in double to limit float rounding, then narrowed to float.
        double s = (double)t, z = (1.0 - s);
        return (float)(3.0 * b * s * z * z + 3.0 * c * s * s * z + s * s * s);
    }

    // First derivative of B(t) — Newton's f'(t).
    private static float GetBezierDerivative(float b, float c, float t)
    {
        float z = 1f - t;
        // Expanded form of d/dt of the factored cubic, with P0 = 0 and P3 = 1.
        return 3f * b * z * z
             - 6f * b * t * z
             + 6f * c * t * z
             - 3f * c * t * t
             + 3f * t * t;
    }

    private void GetXAndDx(float t, out float x, out float dx)
    {
        x = GetBezierValue(_x1, _x2, t);
        dx = GetBezierDerivative(_x1, _x2, t);
    }

    /// <summary>
    /// Inverse-Newton: starting at the authored sample <paramref name="targetX"/>,
    /// refine <c>u</c> until bezier_x(u) − targetX falls within the convergence
    /// band, then bisect if the derivative collapses near a stationary point.
    /// </summary>
    private float SolveParameterFromX(float targetX)
    {
        float minBound = 0f;
        float maxBound = 1f;
        // The starting guess is the target itself, which is exact when x is linear in t.
        float guess = targetX;
        for (int i = 0; i < 30; i++)
        {
            if (maxBound - minBound <= Fuzz) break;
            GetXAndDx(guess, out float x, out float dx);

            if (x > targetX) maxBound = guess;
            else minBound = guess;

            // Unlike CubicBezier, Max is taken before Abs, so a negative slope still gives a
            // tolerance of Accuracy × Fuzz.
            if (Math.Abs(x - targetX) < Accuracy * Math.Abs(Math.Max(dx, Fuzz))) break;

            if (Math.Abs(dx) > Fuzz)
            {
                float newtonGuess = guess - (x - targetX) / dx;
                // Newton steps outside the bracket are halved toward that edge instead.
                if (newtonGuess >= maxBound) newtonGuess = (guess + maxBound) * 0.5f;
                else if (newtonGuess <= minBound) newtonGuess = (guess + minBound) * 0.5f;
                guess = newtonGuess;
            }
            else
            {
                // Falls back to bisection when the slope is too small for a Newton step.
                guess = (minBound + maxBound) * 0.5f;
            }
        }
        return guess;
    }
}
