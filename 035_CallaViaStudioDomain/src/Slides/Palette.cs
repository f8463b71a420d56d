/*
 * Palette is an immutable set of nine colour roles plus an id, a display name and a free-text use
 * case. The extra constructors take other argument orders and names and forward them to the
 * primary constructor, which fixes each colour's role. Resolve turns a PaletteRole into the colour
 * held for that role, so callers never read the properties by name.
 */
namespace CallaVia.Studio.Domain.Slides;

public sealed record Palette(
    string Id,
    string Name,
    string UseCase,
    ColorRgba Background,
    ColorRgba Surface,
    ColorRgba Foreground,
    ColorRgba Muted,
    ColorRgba Border,
    ColorRgba Accent,
    ColorRgba Success,
    ColorRgba Warning,
    ColorRgba Danger)
{
    // The registry themes name the same twelve values in their own words; each spelling maps onto
    // the roles above (parameter order differs only to keep the overloads apart).
    public Palette(
        string Id, string Name,
        ColorRgba Background, ColorRgba Surface, ColorRgba Foreground, ColorRgba Muted, ColorRgba Border,
        ColorRgba Accent, ColorRgba Success, ColorRgba Warning, ColorRgba Error,
        string? BestFor = null, string? MoodCue = null)
        : this(Id, Name, BestFor ?? MoodCue ?? string.Empty, Background, Surface, Foreground, Muted, Border, Accent, Success, Warning, Error)
    {
    }

    /// <summary>
    /// Roles are assigned by position: Accent2 becomes Accent, Accent becomes Border, Accent3
    /// becomes Success, and Highlight becomes Warning.
    /// </summary>
    public Palette(
        string Id, string Name,
        ColorRgba Background, ColorRgba Surface, ColorRgba Foreground, ColorRgba Muted,
        ColorRgba Accent, ColorRgba Accent2, ColorRgba Accent3, ColorRgba Highlight, ColorRgba Danger,
        string Use)
        : this(Id, Name, Use, Background, Surface, Foreground, Muted, Accent2, Accent, Accent3, Highlight, Danger)
    {
    }

    /// <summary>
    /// backgroundAlt becomes Surface, accent fills Border, accentAlt becomes Accent, and mood is
    /// stored as UseCase.
    /// </summary>
    public Palette(
        string id,
        ColorRgba background, ColorRgba backgroundAlt, ColorRgba foreground, ColorRgba muted,
        ColorRgba accent, ColorRgba accentAlt, ColorRgba success, ColorRgba warning, ColorRgba danger,
        string name, string mood)
        : this(id, name, mood, background, backgroundAlt, foreground, muted, accent, accentAlt, success, warning, danger)
    {
    }

    /// <summary>
    /// name becomes Id and displayName becomes Name. accentSecondary fills Border and
    /// accentDominant becomes Accent.
    /// </summary>
    public Palette(
        ColorRgba accentDominant, ColorRgba accentSecondary, ColorRgba background, ColorRgba surface,
        ColorRgba text, ColorRgba textMuted, ColorRgba accentGreen, ColorRgba accentOrange, ColorRgba accentRed,
        string name, string displayName, string fitFor)
        : this(name, displayName, fitFor, background, surface, text, textMuted, accentSecondary, accentDominant, accentGreen, accentOrange, accentRed)
    {
    }

    /// <summary>
    /// Only the nine named roles resolve. Any other enum value, such as a casted integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public ColorRgba Resolve(PaletteRole role) => role switch
    {
        PaletteRole.Background => Background,
        PaletteRole.Surface => Surface,
        PaletteRole.Foreground => Foreground,
        PaletteRole.Muted => Muted,
        PaletteRole.Border => Border,
        PaletteRole.Accent => Accent,
        PaletteRole.Success => Success,
        PaletteRole.Warning => Warning,
        PaletteRole.Danger => Danger,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown palette role"),
    };
}
