using System;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Cubic ease as a WAAPI-style <c>cubic-bezier(x1, y1, x2, y2)</c> cubic, with
/// P0 = (0,0) and P3 = (1,1) fixed (WAAPI §6.4.3) and P1/P2 supplied by the caller.
///
/// Given a normalized progress <c>x = t</c> (input clock) we solve for the parametric
/// <c>u</c> such that the x-coordinate of the cubic at u equals x, then sample the y
/// coordinate at the same u.
///
/// The x-axis component is monotone by construction; we still bound the Newton iteration
/// and fall back to bisection so the inner solver is never trapped at a flat point.
///</summary>
internal static class CubicBezier
{
    private const int MaxIterations = 30;
    private const double Accuracy = 0.0001;
    private const double Fuzz = 1e-9;

    /// <summary>
    /// Solves for u ∈ [0, 1] such that bezierX(u) = x.
    /// Caller must clamp targetX to [x0, x3] beforehand.
    /// </summary>
    public static double SolveU(double x0, double x1, double x2, double x3, double targetX)
    {
        // Inputs at or beyond the endpoints return the end parameter directly, so the loop only
        // ever runs for a target strictly inside (x0, x3).
        if (targetX <= x0) return 0;
        if (targetX >= x3) return 1;

        var low = 0.0;
        var high = 1.0;
        // The first guess is the linear parameter, e.g. x0=0, x3=1, target 0.3 gives u=0.3, which
        // is exact for a straight-line x curve.
        var guess = (targetX - x0) / (x3 - x0);

        for (var i = 0; i < MaxIterations; i++)
        {
            if (high - low <= Fuzz) break;

            EvaluateXdX(x0, x1, x2, x3, guess, out var x, out var dX);

            // The bracket [low, high] shrinks around the root on every pass, so a Newton step can
            // be checked against it.
            if (x > targetX) high = guess;
            else low = guess;

            // Tolerance scales with the slope, so a steep curve accepts a larger x error than a
            // flat one; Fuzz keeps the bound above zero when dX is zero.
            if (Math.Abs(x - targetX) < Accuracy * Math.Max(Math.Abs(dX), Fuzz)) break;

            if (Math.Abs(dX) > Fuzz)
            {
                var step = guess - (x - targetX) / dX;
                // A Newton step that leaves the bracket is replaced by halving toward that edge,
                // so the guess always stays inside [low, high].
                if (step >= high)
                    guess = (guess + high) * 0.5;
                else if (step <= low)
                    guess = (guess + low) * 0.5;
                else guess = step;
            }
            else
            {
                // With a near-zero slope the Newton step would divide by about zero, so plain
                // bisection is used instead.
                guess = (low + high) * 0.5;
            }
        }

        // After 30 passes the last guess is returned even if the tolerance was not reached.
        return guess;
    }

    public static double Evaluate(double p0, double p1, double p2, double p3, double u)
    {
        var v = 1.0 - u;
        var v2 = v * v;
        var u2 = u * u;
        return v2 * v * p0 + 3 * v2 * u * p1 + 3 * v * u2 * p2 + u2 * u * p3;
    }

    private static void EvaluateXdX(double x0, double x1, double x2, double x3, double u,
        out double x, out double dx)
    {
        var v = 1.0 - u;
        var v2 = v * v;
        var u2 = u * u;
        x = v2 * v * x0 + 3 * v2 * u * x1 + 3 * v * u2 * x2 + u2 * u * x3;
        // Derivative of the cubic in u, used as the Newton slope.
        dx = 3 * v2 * (x1 - x0) + 6 * v * u * (x2 - x1) + 3 * u2 * (x3 - x2);
    }
}
