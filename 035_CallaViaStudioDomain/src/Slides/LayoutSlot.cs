namespace CallaVia.Studio.Domain.Slides;

/// <summary>
/// Bounds and font size are fractions of the layout zone, not of the whole slide.
/// </summary>
public sealed record LayoutSlot(
    string Role,
    Rect2D BoundsProportional,
    string FontFamily,
    float FontSizeFraction,
    int FontWeight = 400,
    PaletteRole ColorRole = PaletteRole.Foreground,
    SlotAlign Align = SlotAlign.Left,
    float LetterSpacingEm = 0f,
    bool Uppercase = false,
    string? PlaceholderHint = null);
