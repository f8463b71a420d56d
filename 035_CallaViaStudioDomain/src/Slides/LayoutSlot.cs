/*
 * Describes one text slot of a slide layout: its role, bounds as fractions of the layout zone,
 * font, size as a fraction of zone height, palette colour role, alignment, letter spacing, casing
 * and placeholder hint. The three extra constructors take the same ten values under other names
 * and orders and forward them unchanged to the primary constructor.
 */
namespace CallaVia.Studio.Domain.Slides;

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
    string? PlaceholderHint = null)
{
    // Other spellings of the same ten values used by the registry themes (order differs only to
    // keep the overloads apart).
    public LayoutSlot(
        string Role, Rect2D Bounds, string FontFamily, float FontSize, int FontWeight, PaletteRole ColorRole,
        SlotAlign Align, string? PlaceholderHint = null, float LetterSpacing = 0f, bool IsKicker = false)
        : this(Role, Bounds, FontFamily, FontSize, FontWeight, ColorRole, Align, LetterSpacing, IsKicker, PlaceholderHint)
    {
    }

    /// <summary>
    /// Bounds come first and the role arrives as Name; HintText ends up in PlaceholderHint.
    /// </summary>
    public LayoutSlot(
        Rect2D BoundingBox, string Name, string FontFamily, float FontSizeRatio, int FontWeight, PaletteRole Tint,
        SlotAlign Align, float LetterSpacingEm, bool Uppercase, string? HintText)
        : this(Name, BoundingBox, FontFamily, FontSizeRatio, FontWeight, Tint, Align, LetterSpacingEm, Uppercase, HintText)
    {
    }

    /// <summary>
    /// Font family comes first; IsCaps maps to Uppercase and DefaultText to PlaceholderHint.
    /// </summary>
    public LayoutSlot(
        string FontFamily, string Id, Rect2D PercentRect, float FontSizeNorm, int FontWeight, PaletteRole Color,
        SlotAlign Align, float LetterSpacingNorm, bool IsCaps, string? DefaultText)
        : this(Id, PercentRect, FontFamily, FontSizeNorm, FontWeight, Color, Align, LetterSpacingNorm, IsCaps, DefaultText)
    {
    }
}
