/*
 * Eases animation progress along a cubic Bézier curve from (0,0) to (1,1) through two given
 * control points, delegating the evaluation to KeySpline.
 */
namespace CallaVia.Studio.Domain.Animations;

public sealed class SplineEasing : IEasing
{
    private readonly KeySpline _spline;

    public static SplineEasing Default { get; } = new(0.25f, 0.1f, 0.25f, 1.0f);
    public static SplineEasing In { get; } = new(0.42f, 0.0f, 1.0f, 1.0f);
    public static SplineEasing Out { get; } = new(0.0f, 0.0f, 0.58f, 1.0f);
    public static SplineEasing InOut { get; } = new(0.42f, 0.0f, 0.58f, 1.0f);

    public float X1 { get; }
    public float Y1 { get; }
    public float X2 { get; }
    public float Y2 { get; }

    /// <summary>
    /// Only the x coordinates are limited to 0..1, which keeps the curve a single-valued function
    /// of progress; y may leave that range, allowing overshoot.
    /// </summary>
    public SplineEasing(float x1, float y1, float x2, float y2)
    {
        if (x1 < 0.0f || x1 > 1.0f) throw new ArgumentOutOfRangeException(nameof(x1));
        if (x2 < 0.0f || x2 > 1.0f) throw new ArgumentOutOfRangeException(nameof(x2));
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        _spline = new KeySpline(x1, y1, x2, y2);
    }

    public float Ease(float progress) => _spline.GetSplineProgress(progress);
}
