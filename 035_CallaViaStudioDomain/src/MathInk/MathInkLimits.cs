namespace CallaVia.Studio.Domain.MathInk;

/// <summary>Canonical resource bounds shared by the UI and the headless math engine.</summary>
public static class MathInkLimits
{
    /// <summary>
    /// The UI and the headless engine share these bounds, so input past them must be rejected on
    /// both sides.
    /// </summary>
    public const int MaxStrokes = 256;
    public const int MaxPoints = 20_000;
    public const int MaxEraseContours = 256;
    public const double MaxAbsCoordinate = 1_000_000;
    public const double MaxStrokeWidth = 100;
}
