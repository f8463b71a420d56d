namespace CallaVia.Studio.Domain;

/// <summary>
/// Double-precision 2D point for layout/geometry math.
/// </summary>
public readonly record struct Point2D(double X, double Y);

/// <summary>
/// Double-precision 2D size.
/// </summary>
public readonly record struct Size2D
{
    public readonly double Width;
    public readonly double Height;

    public Size2D(double width, double height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>
    /// F0 rounds to whole units, so a width of 1920.6 prints as 1921.
    /// </summary>
    public override string ToString() => $"{Width:F0}x{Height:F0}";
}
