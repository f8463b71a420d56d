namespace CallaVia.Studio.Domain.Elements;

/// <summary>Affine element-local transform that maps authored clip-space points into geometry space.</summary>
public readonly record struct ClipTransform(double M11, double M12, double M21, double M22, double M31, double M32)
{
    /// <summary>Identity transform.</summary>
    public static ClipTransform Identity { get; } = new(1, 0, 0, 1, 0, 0);

    /// <summary>Maps <paramref name="point" /> from clip-path space to element-local geometry space.</summary>
    public Point2D Map(Point2D point) =>
        new(M11 * point.X + M21 * point.Y + M31,
            M12 * point.X + M22 * point.Y + M32);

    /// <summary>Inverts this transform, returning <paramref name="point" /> in the clip-path coordinate space.</summary>
    public Point2D Unmap(Point2D point)
    {
        // Validate rejects determinants below 0.000001 in magnitude, so this division stays finite
        // for any clip built through ElementClip.
        double determinant = M11 * M22 - M12 * M21;
        double x = point.X - M31;
        double y = point.Y - M32;
        return new Point2D(
            (M22 * x - M21 * y) / determinant,
            (-M12 * x + M11 * y) / determinant);
    }

    /// <summary>Validates that all components are finite, bounded, and the transform is invertible.</summary>
    public void Validate()
    {
        Span<double> components = [M11, M12, M21, M22, M31, M32];
        foreach (double value in components)
        {
            if (!double.IsFinite(value) || Math.Abs(value) > 32)
            {
                throw new ArgumentException("Clip transform components must be finite and within -32..32.");
            }
        }

        // The limit of 32 on each component keeps a tiny determinant from passing through rounding
        // alone.
        if (Math.Abs(M11 * M22 - M12 * M21) < 0.000001)
        {
            throw new ArgumentException("Clip transform must be invertible with determinant magnitude >= 0.000001.");
        }
    }
}
