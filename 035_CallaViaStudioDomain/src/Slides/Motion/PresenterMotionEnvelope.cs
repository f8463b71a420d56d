/*
 * Computes a conservative interval that contains every value a keyframed double or float timeline
 * can take between its keys, including overshoot from easing curves. Each pair of adjacent keys
 * gets a progress range from its Bezier handles or its easing. The span between the two key values
 * is then scaled by that range and merged into a running union. Easing ranges come from interval
 * arithmetic over 128 slices of the progress range [0, 1], and each step rounds outward to float
 * precision. Built-in easing ranges are computed once for each enum value and cached. Any
 * non-finite value, out-of-order key time or unrecognised easing makes the Try methods return
 * false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Slides.Motion;

internal static class PresenterMotionEnvelope
{
    /// <summary>
    /// Double timelines keep full precision between interval steps. An empty key list yields true
    /// with the default (0, 0) range.
    /// </summary>
    public static bool TryTimeline(
        AnimationTimeline<double> timeline,
        CancellationToken cancellationToken,
        out PresenterValueRange result) =>
        TryTimeline(timeline.KeyFrames, v => v, false, cancellationToken, out result);

    /// <summary>
    /// Float timelines set singlePrecision, so each intermediate interval is widened to float
    /// bounds.
    /// </summary>
    public static bool TryTimeline(
        AnimationTimeline<float> timeline,
        CancellationToken cancellationToken,
        out PresenterValueRange result) =>
        TryTimeline(timeline.KeyFrames, v => v, true, cancellationToken, out result);

    /// <summary>
    /// Reads the cached table, which holds an entry for every declared EasingType. A type with no
    /// formula arm is stored with an infinite range, so it still returns true; the caller's
    /// IsFinite check is what rejects it.
    /// </summary>
    internal static bool TryEasing(EasingType type, out PresenterValueRange range) =>
        BuiltInRanges.TryGetValue(type, out range);

    private static bool TryTimeline<T>(
        ImmutableArray<KeyFrame<T>> keys,
        Func<T, double> number,
        bool singlePrecision,
        CancellationToken cancellationToken,
        out PresenterValueRange result)
    {
        // The union is seeded with the first key's value rather than the default (0, 0), which
        // would wrongly drag zero into every envelope.
        result = keys.IsEmpty ? default : PresenterValueRange.Point(number(keys[0].Value));
        for (var i = 0; i < keys.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var value = number(keys[i].Value);
            if (!double.IsFinite(value)) return false;
            result = result.Union(PresenterValueRange.Point(value));
            if (i == 0) continue;
            // Key times must strictly increase, so a duplicate time fails the whole timeline.
            if (keys[i].KeyTime <= keys[i - 1].KeyTime) return false;

            var previous = keys[i - 1];
            var next = keys[i];
            var start = number(previous.Value);
            PresenterValueRange progress;
            if (previous.BezierHandles is { UseOut: true } || next.BezierHandles is { UseIn: true })
            {
                // A handle that is absent or not in use falls back to BezierTangent.Auto. The
                // curve is then built from whichever side is explicit.
                var o = previous.BezierHandles is { UseOut: true } outHandles ? outHandles.Out : BezierTangent.Auto;
                var ip = next.BezierHandles is { UseIn: true } inHandles ? inHandles.In : BezierTangent.Auto;
                if (!float.IsFinite(o.DeltaTime) || !float.IsFinite(o.DeltaValue) ||
                    !float.IsFinite(ip.DeltaTime) || !float.IsFinite(ip.DeltaValue)) return false;
                // An auto out-handle gives y1 = 0, and an auto in-handle gives y2 = 1. With both
                // auto, the curve is 3t² − 2t³, whose range is [0, 1].
                progress = BezierRange(o.IsAuto ? 0 : o.DeltaValue, ip.IsAuto ? 1d : 1d + ip.DeltaValue);
            }
            else if (!TryEasing(next.Easing, out progress))
            {
                return false;
            }

            if (!progress.IsFinite) return false;
            // A flat segment can't leave its endpoint, which is already in the union.
            if (start == value) continue;
            var delta = PresenterValueRange.Point(value) - PresenterValueRange.Point(start);
            if (singlePrecision) delta = delta.ToFloatRange();
            // Example: keys 0 → 10 with linear easing give delta ≈ [10, 10] and progress ≈ [0, 1].
            // The scaled span is about [0, 10], so the result is [0, 10] widened by a few ulps.
            var scaled = delta * progress;
            if (singlePrecision) scaled = scaled.ToFloatRange();
            var interpolated = PresenterValueRange.Point(start) + scaled;
            result = result.Union(singlePrecision ? interpolated.ToFloatRange() : interpolated);
        }
        return result.IsFinite;
    }

    private static bool TryEasing(IEasing easing, out PresenterValueRange range)
    {
        switch (easing)
        {
            // When the lookup fails, the pattern does not match, and evaluation falls through to
            // the later cases.
            case BuiltInEasing { Type: var type } when BuiltInRanges.TryGetValue(type, out range):
                return true;
            case HoldEasing:
                range = new PresenterValueRange(0, 1);
                return true;
            // The X control values are only checked for finiteness. The bound comes from the Y
            // values alone.
            case SplineEasing { X1: var x1, X2: var x2, Y1: var y1, Y2: var y2 }:
                if (!float.IsFinite(x1) || !float.IsFinite(x2) ||
                    !float.IsFinite(y1) || !float.IsFinite(y2))
                {
                    range = default;
                    return false;
                }
                range = BezierRange(y1, y2);
                return range.IsFinite;
            default:
                range = default;
                return false;
        }
    }

    /// <summary>
    /// Evaluates the cubic Bezier y(t) = 3·y1·t(1−t)² + 3·y2·t²(1−t) + t³ on 128 slices of t.
    /// Evaluating the whole of [0, 1] at once would overestimate badly, because t appears several
    /// times in the expression. The result always contains [0, 1].
    /// </summary>
    private static PresenterValueRange BezierRange(double y1, double y2)
    {
        var result = new PresenterValueRange(0, 1);
        const int intervals = 128;
        for (var i = 0; i < intervals; i++)
        {
            // For the first slice, segment = [0, 1/128] and complement = [127/128, 1].
            var segment = new PresenterValueRange((double)i / intervals, (double)(i + 1) / intervals);
            var complement = PresenterValueRange.Point(1) - segment;
            var sample =
                PresenterValueRange.Point(3 * y1) * segment * complement * complement +
                PresenterValueRange.Point(3 * y2) * segment * segment * complement +
                segment * segment * segment;
            result = result.Union(sample.ToFloatRange());
        }
        return result;
    }

    private static PresenterValueRange BuiltInRange(EasingType type)
    {
        // CssEase reuses the spline path with the default spline's Y control values.
        if (type == EasingType.CssEase) return BezierRange(SplineEasing.Default.Y1, SplineEasing.Default.Y2);

        var result = new PresenterValueRange(0, 1);
        const int intervals = 128;
        for (var i = 0; i < intervals; i++)
        {
            var interval = new PresenterValueRange((double)i / intervals, (double)(i + 1) / intervals);
            result = result.Union(Formula(type, interval));
        }
        return result;
    }

    private static PresenterValueRange Formula(EasingType type, PresenterValueRange p)
    {
        var one = PresenterValueRange.Point(1);
        var two = PresenterValueRange.Point(2);
        // The complement here is p − 1, not 1 − p; CubicOut uses it as (p − 1)³ + 1.
        var complement = Sub(p, one);
        return type switch
        {
            EasingType.Linear => p,
            EasingType.SmoothStep => Mul(Mul(p, p), Sub(PresenterValueRange.Point(3), Mul(two, p))),
            EasingType.CubicIn => Mul(Mul(p, p), p),
            EasingType.CubicOut => Add(Mul(Mul(complement, complement), complement), one),
            EasingType.CubicInOut => Split(p, .5,
                q => Mul(Mul(Mul(PresenterValueRange.Point(4), q), q), q),
                q =>
                {
                    var t = Sub(Mul(PresenterValueRange.Point(2), q), PresenterValueRange.Point(2));
                    return Add(Mul(PresenterValueRange.Point(.5), Mul(Mul(t, t), t)), PresenterValueRange.Point(1));
                }),
            EasingType.SineIn or EasingType.SineOut or EasingType.SineInOut =>
                new PresenterValueRange(0, 1),
            EasingType.QuadraticIn => Mul(p, p),
            EasingType.QuadraticOut => Mul(PresenterValueRange.Point(-1), Mul(p, Sub(p, two))),
            EasingType.QuadraticInOut => Split(p, .5,
                q => Mul(Mul(two, q), q),
                q => Sub(Add(Mul(Mul(PresenterValueRange.Point(-2), q), q), Mul(PresenterValueRange.Point(4), q)), one)),
            EasingType.ExponentialIn => Pow2(Mul(PresenterValueRange.Point(10), Sub(p, one))),
            EasingType.ExponentialOut => Sub(one, Pow2(Mul(PresenterValueRange.Point(-10), p))),
            EasingType.ExponentialInOut => Split(p, .5,
                q => Mul(PresenterValueRange.Point(.5), Pow2(Sub(Mul(PresenterValueRange.Point(20), q), PresenterValueRange.Point(10)))),
                q => Add(Mul(PresenterValueRange.Point(-.5), Pow2(Add(Mul(PresenterValueRange.Point(-20), q), PresenterValueRange.Point(10)))), PresenterValueRange.Point(1))),
            EasingType.BackOut => Back(p),
            EasingType.ElasticOut => Add(Mul(new PresenterValueRange(-1, 1), Pow2(Mul(PresenterValueRange.Point(-10), p))),
                one),
            EasingType.BounceOut => Bounce(p),
            _ => new PresenterValueRange(double.NegativeInfinity, double.PositiveInfinity)
        };
    }

    private static PresenterValueRange Back(PresenterValueRange p)
    {
        var one = PresenterValueRange.Point(1);
        var complement = Sub(one, p);
        // The constant is a float-precision value, so the phase follows single-precision rounding.
        var phase = Mul(complement, PresenterValueRange.Point(3.1415927410125732));
        // c encloses the oscillating term. Its upper bound is 1, and its lower bound is never
        // above 0.
        var c = new PresenterValueRange(
            Math.Min(0, Math.Min(phase.Minimum, Math.PI - phase.Maximum)), 1).ToFloatRange();
        return Sub(one, Sub(Mul(Mul(complement, complement), complement), Mul(complement, c)));
    }

    /// <summary>
    /// The curve is piecewise at 4/11, 8/11 and 9/10. Nested Split calls send each slice to the
    /// pieces it overlaps.
    /// </summary>
    private static PresenterValueRange Bounce(PresenterValueRange p) =>
        Split(p, 4 / 11f,
            q => Mul(Mul(PresenterValueRange.Point(7.5625), q), q),
            q => Split(q, 8 / 11f,
                r => Add(Sub(Mul(Mul(PresenterValueRange.Point(9.075f), r), r), Mul(PresenterValueRange.Point(9.9f), r)), PresenterValueRange.Point(3.4f)),
                r => Split(r, 9 / 10f,
                    s => Add(Sub(Mul(Mul(PresenterValueRange.Point(12.066481590270996), s), s), Mul(PresenterValueRange.Point(19.63545799255371f), s)), PresenterValueRange.Point(8.898061f)),
                    s => Add(Sub(Mul(Mul(PresenterValueRange.Point(10.8f), s), s), Mul(PresenterValueRange.Point(20.52f), s)), PresenterValueRange.Point(10.72f)))));

    private static PresenterValueRange Split(
        PresenterValueRange p,
        double threshold,
        Func<PresenterValueRange, PresenterValueRange> left,
        Func<PresenterValueRange, PresenterValueRange> right)
    {
        // A slice that touches the threshold only at its edge uses one side. For example, [0.5,
        // 0.75] at 0.5 goes right; a slice that straddles the threshold takes the union of both
        // pieces.
        if (p.Maximum <= threshold) return left(p);
        if (p.Minimum >= threshold) return right(p);
        return left(new PresenterValueRange(p.Minimum, threshold))
            .Union(right(new PresenterValueRange(threshold, p.Maximum)));
    }

    /// <summary>
    /// Every helper rounds its result outward to float bounds, after the outward double step done
    /// by the operator.
    /// </summary>
    private static PresenterValueRange Add(PresenterValueRange a, PresenterValueRange b) => (a + b).ToFloatRange();
    private static PresenterValueRange Sub(PresenterValueRange a, PresenterValueRange b) => (a - b).ToFloatRange();
    private static PresenterValueRange Mul(PresenterValueRange a, PresenterValueRange b) => (a * b).ToFloatRange();

    /// <summary>
    /// 2^x increases with x, so evaluating at the two endpoints bounds the whole interval.
    /// </summary>
    private static PresenterValueRange Pow2(PresenterValueRange value) =>
        new PresenterValueRange(MathF.Pow(2, (float)value.Minimum), MathF.Pow(2, (float)value.Maximum)).ToFloatRange();

    private static readonly IReadOnlyDictionary<EasingType, PresenterValueRange> BuiltInRanges =
        Enum.GetValues<EasingType>().Distinct().ToDictionary(type => type, BuiltInRange);
}
