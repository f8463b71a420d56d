using System;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Pure effective-output-rate policy shared by preflight and composition.</summary>
public static class OutputFpsPlan
{
    public readonly record struct Result(
        int CanvasFps,
        int RequestedFps,
        int EffectiveFps,
        int CadenceNumerator,
        int CadenceDenominator,
        bool WasCapped);

    /// <summary>
    /// Clamps the canvas rate to at least 1 and caps the requested rate at it; zero or negative
    /// request means canvas rate. E.g. canvas 60, request 25 gives effective 25, gcd 5, cadence
    /// 5/12.
    /// </summary>
    public static Result Compute(int canvasFps, int requestedFps)
    {
        int canvas = Math.Max(1, canvasFps);
        // WasCapped reports only a request above the canvas; a nonpositive request falls back
        // silently.
        bool capped = requestedFps > canvas;
        int effective = requestedFps > 0 ? Math.Min(requestedFps, canvas) : canvas;
        int gcd = Gcd(effective, canvas);

        // Cadence is measured directly against the existing whole-tick canvas clock:
        // one output slot spans this many canvas frames as a reduced common period.
        int cadenceNumerator = effective / gcd;
        int cadenceDenominator = canvas / gcd;
        return new Result(
            canvas,
            requestedFps,
            effective,
            cadenceNumerator,
            cadenceDenominator,
            capped);
    }

    /// <summary>
    /// Euclid on positive inputs; both arguments are at least 1 here, so the result is never zero.
    /// </summary>
    private static int Gcd(int left, int right)
    {
        while (right != 0)
        {
            int next = left % right;
            left = right;
            right = next;
        }
        return left;
    }
}
