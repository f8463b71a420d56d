/*
 * Defines the part of a slide a layout occupies, as fractions of slide width and height. It offers
 * named presets, parsing from text, and conversion to slide-space bounds.
 */
namespace CallaVia.Studio.Domain.Slides;

public readonly record struct LayoutZone(double X, double Y, double Width, double Height)
{
    public static readonly LayoutZone Full = new(0, 0, 1, 1);
    public static readonly LayoutZone Right = new(0.5, 0, 0.5, 1);
    public static readonly LayoutZone Left = new(0, 0, 0.5, 1);
    public static readonly LayoutZone RightThird = new(0.6667, 0, 0.3333, 1);
    public static readonly LayoutZone Center = new(0.2, 0.1, 0.6, 0.8);

    /// <summary>
    /// Matching ignores surrounding spaces and case, so " Full " gives Full. Null and unknown names
    /// fall back to Right.
    /// </summary>
    public static LayoutZone Parse(string? name) => (name ?? "right").Trim().ToLowerInvariant() switch
    {
        "full" => Full,
        "right" => Right,
        "left" => Left,
        "right-third" => RightThird,
        "center" => Center,
        _ => Right,
    };

    public Rect2D ToSlideBounds(Size2D slideSize) =>
        new(X * slideSize.Width, Y * slideSize.Height, Width * slideSize.Width, Height * slideSize.Height);

    /// <summary>
    /// Values within 1e-9 of the full-slide edges still count as full. X and Y are only tested
    /// against that bound from above.
    /// </summary>
    public bool IsFull => X < 1e-9 && Y < 1e-9 && Math.Abs(Width - 1d) < 1e-9 && Math.Abs(Height - 1d) < 1e-9;
}

/// <summary>
/// Pairs a layout slot with the text placed in it, and Materialize walks these pairs in order.
/// </summary>
internal sealed record ResolvedTemplateSlot(LayoutSlot Slot, string Content);
