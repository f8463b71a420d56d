using System;
using System.Collections.Immutable;
using System.Linq;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>Defensive, closed-interval envelope of an animation's representable values.</summary>
/// <remarks>
/// Envelopes are not tight realized-value bounds. Arithmetic rounds outward to the next representable value,
/// and a non-finite envelope fails the analysis. Built-in easing is bounded over subintervals of [0, 1];
/// unknown or non-finite easing fails the whole analysis.
/// </remarks>
internal readonly record struct PresenterValueRange(double Minimum, double Maximum)
{
    public static PresenterValueRange Point(double value) => new(value, value);

    /// <summary>
    /// This is the hull of both intervals, not a set union, so any gap between them is included.
    /// </summary>
    public PresenterValueRange Union(PresenterValueRange other) =>
        new(Math.Min(Minimum, other.Minimum), Math.Max(Maximum, other.Maximum));

    public bool IsFinite => double.IsFinite(Minimum) && double.IsFinite(Maximum);

    public static PresenterValueRange operator +(PresenterValueRange a, PresenterValueRange b) =>
        Outward(a.Minimum + b.Minimum, a.Maximum + b.Maximum);

    /// <summary>
    /// Subtracting intervals pairs opposite ends. For example, [1, 2] - [0, 1] gives [0, 2] before
    /// widening.
    /// </summary>
    public static PresenterValueRange operator -(PresenterValueRange a, PresenterValueRange b) =>
        Outward(a.Minimum - b.Maximum, a.Maximum - b.Minimum);

    /// <summary>
    /// Interval multiplication takes the min and max of all four endpoint products, because signs
    /// decide which corner is extreme. For example, [-1, 2] * [3, 4] gives [-4, 8], then widens
    /// outward.
    /// </summary>
    public static PresenterValueRange operator *(PresenterValueRange a, PresenterValueRange b)
    {
        var products = new[]
        {
            a.Minimum * b.Minimum, a.Minimum * b.Maximum,
            a.Maximum * b.Minimum, a.Maximum * b.Maximum
        };
        return Outward(
            Math.Min(Math.Min(products[0], products[1]), Math.Min(products[2], products[3])),
            Math.Max(Math.Max(products[0], products[1]), Math.Max(products[2], products[3])));
    }

    /// <summary>
    /// Widens each bound by one ulp after a round-to-nearest operation, so the true result stays
    /// inside. For example, an interval sum of 0.1 and 0.2 becomes
    /// [BitDecrement(0.30000000000000004), BitIncrement(0.30000000000000004)].
    /// </summary>
    private static PresenterValueRange Outward(double minimum, double maximum) =>
        new(Math.BitDecrement(minimum), Math.BitIncrement(maximum));

    /// <summary>
    /// Casting to float rounds to nearest, so each bound moves a further float ulp outward. The
    /// result stays a valid enclosure in single precision.
    /// </summary>
    public PresenterValueRange ToFloatRange() =>
        new(float.BitDecrement((float)Minimum), float.BitIncrement((float)Maximum));
}
