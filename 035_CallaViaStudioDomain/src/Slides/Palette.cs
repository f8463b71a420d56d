namespace CallaVia.Studio.Domain.Slides;

/// <summary>
/// Colour set a theme can offer; resolution only picks palettes from the theme's locked list.
/// </summary>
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
    /// <summary>
    /// Maps a role to its colour; a value outside the named roles, such as a cast integer, throws.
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
