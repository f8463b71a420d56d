/*
 * Stores elliptical radii for four corners as fractions of the element's width (X) and height (Y);
 * the set counts as empty when no radius is positive.
 */
namespace CallaVia.Studio.Domain.Elements;

public readonly record struct NormalizedCornerRadii(
    double TopLeftX,
    double TopLeftY,
    double TopRightX,
    double TopRightY,
    double BottomRightX,
    double BottomRightY,
    double BottomLeftX,
    double BottomLeftY)
{
    public bool IsEmpty => TopLeftX <= 0 && TopLeftY <= 0 && TopRightX <= 0 && TopRightY <= 0
        && BottomRightX <= 0 && BottomRightY <= 0 && BottomLeftX <= 0 && BottomLeftY <= 0;

    /// <summary>
    /// Bounds each fraction to 0..1, so negative values become 0.
    /// </summary>
    public NormalizedCornerRadii Clamp() => new(
        Math.Clamp(TopLeftX, 0, 1), Math.Clamp(TopLeftY, 0, 1), Math.Clamp(TopRightX, 0, 1), Math.Clamp(TopRightY, 0, 1),
        Math.Clamp(BottomRightX, 0, 1), Math.Clamp(BottomRightY, 0, 1), Math.Clamp(BottomLeftX, 0, 1), Math.Clamp(BottomLeftY, 0, 1));
}
