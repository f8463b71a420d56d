/*
 * Turns a finished calibration into a pass/fail check. CreateControlPoints scales five fixed
 * fractional targets to the surface's logical size, and Evaluate maps five touched samples through
 * a valid transform and summarises their Euclidean errors. CalculateError and MedianOfThree serve
 * per-target checks and retries. Evaluate throws on bad or untransformable points, whereas
 * CalculateError reports them as positive infinity.
 */
namespace CallaVia.Studio.Domain.Input;

/// <summary>Five-point same-transform verification error metrics in logical DIPs.</summary>
public readonly record struct CalibrationVerificationMetrics
{
    /// <summary>
    /// Stores the four values as given; IsAcceptable is not recomputed from the maximum here.
    /// </summary>
    public CalibrationVerificationMetrics(double meanErrorDip, double p95ErrorDip, double maximumErrorDip,
        bool isAcceptable)
    {
        MeanErrorDip = meanErrorDip;
        P95ErrorDip = p95ErrorDip;
        MaximumErrorDip = maximumErrorDip;
        IsAcceptable = isAcceptable;
    }

    /// <summary>Arithmetic mean Euclidean error across exactly five verification points.</summary>
    public double MeanErrorDip { get; }
    /// <summary>Linear-interpolation 95th percentile of the same five Euclidean errors.</summary>
    public double P95ErrorDip { get; }
    /// <summary>Largest Euclidean transformation error in DIPs.</summary>
    public double MaximumErrorDip { get; }
    /// <summary>True only when the maximum error is at most <see cref="TouchCalibrationVerification.MaximumAcceptedErrorDip"/>.</summary>
    public bool IsAcceptable { get; }
}

/// <summary>Calibration verification constants and geometry helpers.</summary>
public static class TouchCalibrationVerification
{
    /// <summary>Exactly five centred displayed control targets are required.</summary>
    public const int RequiredControlPointCount = 5;
    /// <summary>Three further samples are collected for one failed target before rejection.</summary>
    public const int RetrySampleCount = 3;
    /// <summary>Maximum DIP error that every verification point must satisfy.</summary>
    public const double MaximumAcceptedErrorDip = 44d;

    /// <summary>
    /// Targets expressed as fractions of the surface's logical width and height;
    /// CreateControlPoints multiplies them out into a new array on every call, so this shared table
    /// is never handed out.
    /// </summary>
    private static readonly CalibrationPoint[] NormalizedControlPoints =
    [
        new(0.22, 0.24), new(0.76, 0.2), new(0.53, 0.47), new(0.27, 0.79), new(0.73, 0.74)
    ];

    /// <summary>Create deterministic centred logical-DIP control targets for a non-empty surface.</summary>
    public static CalibrationPoint[] CreateControlPoints(double logicalWidth, double logicalHeight)
    {
        if (!double.IsFinite(logicalWidth) || logicalWidth <= 0d)
            throw new ArgumentOutOfRangeException(nameof(logicalWidth), logicalWidth, "Logical width must be finite and positive.");
        if (!double.IsFinite(logicalHeight) || logicalHeight <= 0d)
            throw new ArgumentOutOfRangeException(nameof(logicalHeight), logicalHeight, "Logical height must be finite and positive.");

        var points = new CalibrationPoint[NormalizedControlPoints.Length];
        for (int index = 0; index < NormalizedControlPoints.Length; index++)
        {
            CalibrationPoint point = NormalizedControlPoints[index];
            // For a 1000 × 800 surface, the first target becomes (220, 192).
            points[index] = new CalibrationPoint(point.X * logicalWidth, point.Y * logicalHeight);
        }
        return points;
    }

    /// <summary>Measure exactly five expected/touched pairs through the supplied transform.</summary>
    public static CalibrationVerificationMetrics Evaluate(ICalibrationTransform transform,
        IReadOnlyList<CalibrationPoint> expected, IReadOnlyList<CalibrationPoint> touched)
    {
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(touched);
        if (!transform.IsValid)
            throw new ArgumentException("Calibration transform must be valid.", nameof(transform));
        // Exactly five pairs are needed because the stack buffer and the percentile arithmetic
        // below assume that count.
        if (expected.Count != RequiredControlPointCount || touched.Count != RequiredControlPointCount)
            throw new ArgumentException($"Verification requires exactly {RequiredControlPointCount} point pairs.");

        // Five errors fit on the stack; they are sorted ascending so the percentile and the
        // maximum can be read by position.
        Span<double> errors = stackalloc double[RequiredControlPointCount];
        double sum = 0d;
        for (int index = 0; index < RequiredControlPointCount; index++)
        {
            CalibrationPoint target = expected[index];
            CalibrationPoint sample = touched[index];
            if (!IsFinite(target) || !IsFinite(sample))
                throw new ArgumentException($"Verification point {index} contains a non-finite coordinate.");
            Point2D mapped = transform.Transform(new Point2D(sample.X, sample.Y));
            // A NaN from a degenerate touch cell is rejected here rather than letting a NaN error
            // enter the sum and the sort.
            if (!double.IsFinite(mapped.X) || !double.IsFinite(mapped.Y))
                throw new ArgumentException($"Verification point {index} cannot be transformed.", nameof(transform));

            double deltaX = mapped.X - target.X;
            double deltaY = mapped.Y - target.Y;
            double error = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            errors[index] = error;
            sum += error;
        }

        errors.Sort();
        // The linear-interpolation rank 0.95 * 4 = 3.8 falls between the fourth and fifth sorted
        // errors with weight 0.8. For errors 1, 2, 3, 4 and 10, this gives p95 = 4 + 0.8 * 6 =
        // 8.8, a mean of 4 and a maximum of 10.
        const double pIndex = .95 * (RequiredControlPointCount - 1);
        int lower = (int)Math.Floor(pIndex), upper = (int)Math.Ceiling(pIndex);
        double fraction = pIndex - lower;
        double p95 = errors[lower] + (errors[upper] - errors[lower]) * fraction;
        double maximum = errors[^1];
        return new CalibrationVerificationMetrics(
            sum / RequiredControlPointCount,
            p95,
            maximum,
            // The acceptance limit itself passes; only values above it fail closed.
            maximum <= MaximumAcceptedErrorDip);
    }

    /// <summary>Measure one expected/touched pair through the supplied transform without capping errors.</summary>
    public static double CalculateError(ICalibrationTransform transform, CalibrationPoint expected, CalibrationPoint touched)
    {
        ArgumentNullException.ThrowIfNull(transform);
        if (!transform.IsValid)
            throw new ArgumentException("Calibration transform must be valid.", nameof(transform));
        // Positive infinity is larger than any finite limit, so a caller comparing the result
        // against MaximumAcceptedErrorDip treats these cases as failed.
        if (!IsFinite(expected) || !IsFinite(touched))
            return double.PositiveInfinity;
        var mapped = transform.Transform(new Point2D(touched.X, touched.Y));
        if (!double.IsFinite(mapped.X) || !double.IsFinite(mapped.Y))
            return double.PositiveInfinity;
        double deltaX = mapped.X - expected.X;
        double deltaY = mapped.Y - expected.Y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>Compute independent coordinate medians for exactly three finite samples.</summary>
    public static CalibrationPoint MedianOfThree(IReadOnlyList<CalibrationPoint> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count != RetrySampleCount)
            throw new ArgumentException($"Exactly {RetrySampleCount} samples are required.", nameof(samples));
        if (samples.Any(sample => !IsFinite(sample)))
            throw new ArgumentException("Samples must contain finite coordinates.", nameof(samples));

        // Sorting each axis on its own takes the middle X and the middle Y separately, so the
        // result need not be one of the samples; (0, 5), (2, 1) and (1, 9) give (1, 5).
        Span<double> xs = stackalloc double[RetrySampleCount];
        Span<double> ys = stackalloc double[RetrySampleCount];
        for (int index = 0; index < RetrySampleCount; index++)
        {
            xs[index] = samples[index].X;
            ys[index] = samples[index].Y;
        }
        xs.Sort();
        ys.Sort();
        return new CalibrationPoint(xs[1], ys[1]);
    }

    private static bool IsFinite(CalibrationPoint point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y);
}
