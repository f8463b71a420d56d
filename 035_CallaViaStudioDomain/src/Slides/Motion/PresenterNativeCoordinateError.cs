/*
 * Bounds how far, in canvas units, a presenter's single-precision placement of a rotated element
 * box can drift from the exact result, given input ranges for position, size, cosine and sine.
 * Each step uses BoundedFloat, which pairs the interval of exact results with an upper bound on
 * accumulated binary32 rounding error, and every bound is nudged upward with BitIncrement so it is
 * never understated. TryGetError returns false when an input is non-finite, non-positive or too
 * small for a normal float, or when any intermediate step becomes invalid.
 */
using CallaVia.Studio.Domain.Project;
using static System.Math;

namespace CallaVia.Studio.Domain.Slides.Motion;

internal static class PresenterNativeCoordinateError
{
    private const double MinimumNativeNormal = 1.1754943508222875E-38;

    public static bool TryGetError(
        PresenterValueRange x,
        PresenterValueRange y,
        PresenterValueRange width,
        PresenterValueRange height,
        PresenterValueRange cosine,
        PresenterValueRange sine,
        Point2D pivot,
        Size2D canvas,
        double padding,
        out double errorX,
        out double errorY)
    {
        errorX = errorY = 0;
        // Width, height and canvas must reach the smallest normal float, so the divisions by
        // canvas size cannot hit zero or subnormal divisors.
        if (!x.IsFinite || !y.IsFinite || !width.IsFinite || !height.IsFinite ||
            !cosine.IsFinite || !sine.IsFinite ||
            !double.IsFinite(padding) || padding < 0 ||
            !double.IsFinite(pivot.X) || !double.IsFinite(pivot.Y) ||
            width.Minimum <= 0 || height.Minimum <= 0 ||
            !PositiveNative(canvas.Width) || !PositiveNative(canvas.Height) ||
            !PositiveNative(width.Minimum) || !PositiveNative(height.Minimum))
            return false;
        // Input also charges rounding to binary32, since these values are converted to single
        // precision before use.
        BoundedFloat X = BoundedFloat.Input(x), Y = BoundedFloat.Input(y);
        BoundedFloat W = BoundedFloat.Input(width), H = BoundedFloat.Input(height);
        BoundedFloat C = BoundedFloat.Input(cosine), S = BoundedFloat.Input(sine);
        BoundedFloat Half = BoundedFloat.Exact(0.5), One = BoundedFloat.Exact(1), Two = BoundedFloat.Exact(2);
        BoundedFloat P = BoundedFloat.Input(PresenterValueRange.Point(padding));
        BoundedFloat Cw = BoundedFloat.Input(PresenterValueRange.Point(canvas.Width));
        BoundedFloat Ch = BoundedFloat.Input(PresenterValueRange.Point(canvas.Height));
        BoundedFloat Px = BoundedFloat.Input(PresenterValueRange.Point(pivot.X));
        BoundedFloat Py = BoundedFloat.Input(PresenterValueRange.Point(pivot.Y));
        BoundedFloat Tx = W * (Px - Half), Ty = H * (Py - Half);
        BoundedFloat LayoutX = X, LayoutY = Y;
        // With a pivot other than ElementTransformGeometry.CenterPivot, the layout origin moves by
        // T minus T rotated by (C, S).
        bool center = pivot == ElementTransformGeometry.CenterPivot;
        if (!center)
        {
            LayoutX = X + (Tx - Tx * C + Ty * S);
            LayoutY = Y + (Ty - Tx * S - Ty * C);
        }
        // Adding and then subtracting X keeps the error charged by those two roundings in the
        // bound.
        BoundedFloat Ox = X + LayoutX - X - P, Oy = Y + LayoutY - Y - P;
        BoundedFloat Bw = W + Two * P, Bh = H + Two * P;
        BoundedFloat x0 = Ox / Cw, y0 = Oy / Ch, w = Bw / Cw, h = Bh / Ch;
        BoundedFloat Zero = BoundedFloat.Exact(new PresenterValueRange(0, 1));
        // Multiplying by the interval [0, 1] makes x1 and y1 stand for every point across the box,
        // so the bound holds for any corner or edge point.
        BoundedFloat x1 = x0 + Zero * w, y1 = y0 + Zero * h;
        BoundedFloat mx = x0 + Half * w, my = y0 + Half * h;
        // Scaling x by the aspect ratio rotates in equal-unit space; dividing nx by Ar afterwards
        // returns to normalized canvas units.
        BoundedFloat Ar = Cw / Ch;
        BoundedFloat Qx = (x1 - mx) * Ar, Qy = y1 - my;
        BoundedFloat nx = (Qx * C - Qy * S) / Ar, ny = Qx * S + Qy * C;
        x1 = mx + nx; y1 = my + ny;
        // Mapping to a -1..1 range with y flipped and back to canvas units counts the rounding of
        // both conversions.
        BoundedFloat dx = x1 * Two - One, dy = One - y1 * Two;
        BoundedFloat dw = (dx + One) * Half * Cw, dh = (One - dy) * Half * Ch;
        if (!dw.IsValid || !dh.IsValid) return false;
        if (center) { errorX = dw.Error; errorY = dh.Error; return true; }
        // C and S are treated as one point within their ranges, so the offset may also shift by
        // |Tx|·Δc + |Ty|·Δs in x and |Tx|·Δs + |Ty|·Δc in y; a pivot coordinate of 0.5 makes its T
        // term zero.
        BoundedFloat dc = BoundedFloat.Exact(BitIncrement(cosine.Maximum - cosine.Minimum));
        BoundedFloat ds = BoundedFloat.Exact(BitIncrement(sine.Maximum - sine.Minimum));
        BoundedFloat rtx = BoundedFloat.Exact(pivot.X == 0.5d ? 0 : Tx.MagnitudeBound);
        BoundedFloat rty = BoundedFloat.Exact(pivot.Y == 0.5d ? 0 : Ty.MagnitudeBound);
        double px = (rtx * dc + rty * ds).MagnitudeBound, py = (rtx * ds + rty * dc).MagnitudeBound;
        errorX = BitIncrement(dw.Error + px); errorY = BitIncrement(dh.Error + py);
        return double.IsFinite(errorX) && double.IsFinite(errorY);
    }
    private static bool PositiveNative(double value) => value > 0 && float.IsFinite((float)value) && (float)value >= MinimumNativeNormal;

    /// <summary>
    /// Ideal is the interval holding the exact real result; Error bounds the distance from it to
    /// the single-precision computed value.
    /// </summary>
    private readonly record struct BoundedFloat(PresenterValueRange Ideal, double Error)
    {
        private static BoundedFloat Invalid => new(new PresenterValueRange(double.NaN, double.NaN), double.PositiveInfinity);
        public bool IsValid => Ideal.IsFinite && double.IsFinite(Error) && Error >= 0;
        public double MagnitudeBound => AddUp(Magnitude(Ideal), Error);
        public static BoundedFloat Exact(double value) => Exact(PresenterValueRange.Point(value));
        public static BoundedFloat Exact(PresenterValueRange range) => new(range, 0);
        public static BoundedFloat Input(PresenterValueRange range) => Round(range, 0);

        public static BoundedFloat operator +(BoundedFloat a, BoundedFloat b)
            => Round(a.Ideal + b.Ideal, AddUp(a.Error, b.Error));
        public static BoundedFloat operator -(BoundedFloat a, BoundedFloat b)
            => Round(a.Ideal - b.Ideal, AddUp(a.Error, b.Error));

        public static BoundedFloat operator *(BoundedFloat a, BoundedFloat b)
        {
            double propagated = AddUp(
                AddUp(MultiplyUp(Magnitude(a.Ideal), b.Error), MultiplyUp(Magnitude(b.Ideal), a.Error)),
                MultiplyUp(a.Error, b.Error));
            return Round(a.Ideal * b.Ideal, propagated);
        }

        public static BoundedFloat operator /(BoundedFloat a, BoundedFloat b)
        {
            // |1/b − 1/b′| ≤ Error/(b·b′); for example, a minimum of 2 and error 0.5 give a
            // divisor minimum near 1.5, a denominator near 3 and a reciprocal error near 0.167.
            if (!a.IsValid || !b.IsValid || b.Ideal.Minimum <= 0) return Invalid;
            double divisorMinimum = BitDecrement(b.Ideal.Minimum - b.Error);
            if (!(divisorMinimum > 0)) return Invalid;
            // The reciprocal interval is widened outward by one double step at each end.
            PresenterValueRange reciprocal = new(
                BitDecrement(1 / b.Ideal.Maximum),
                BitIncrement(1 / b.Ideal.Minimum));
            double denominator = BitDecrement(b.Ideal.Minimum * divisorMinimum);
            if (!(denominator > 0)) return Invalid;
            double reciprocalError = BitIncrement(b.Error / denominator);
            return a * Round(reciprocal, reciprocalError);
        }

        private static BoundedFloat Round(PresenterValueRange ideal, double propagatedError)
        {
            if (!ideal.IsFinite || !double.IsFinite(propagatedError) || propagatedError < 0)
                return Invalid;
            // The largest finite binary32 value, as binary64. Any larger ideal bound is rejected.
            const double MaximumNativeRoundingInput = 3.4028234663852886E+38;
            // The rounding charge is the gap from the magnitude bound to the next binary32 value,
            // plus the smallest normal to cover values near zero.
            double ideal_bound = AddUp(Magnitude(ideal), propagatedError);
            if (!double.IsFinite(ideal_bound) || ideal_bound > MaximumNativeRoundingInput)
                return Invalid;
            float x = (float)ideal_bound;
            // Distance to the next binary32 value; an overflow to Infinity is rejected.
            double max_distance = (double)float.BitIncrement(x) - x;
            if (!double.IsFinite(max_distance)) return Invalid;
            double half_ulp = AddUp(max_distance, MinimumNativeNormal);
            double total = AddUp(propagatedError, half_ulp);
            return double.IsFinite(total) ? new BoundedFloat(ideal, total) : Invalid;
        }

        private static double Magnitude(PresenterValueRange range)
            => Math.Max(Math.Abs(range.Minimum), Math.Abs(range.Maximum));

        /// <summary>
        /// Stepping up after the double operation keeps each bound from being rounded below its
        /// true value.
        /// </summary>
        private static double AddUp(double a, double b) => BitIncrement(a + b);
        private static double MultiplyUp(double a, double b) => BitIncrement(a * b);
    }
}
