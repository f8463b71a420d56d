using AvColor = Avalonia.Media.Color;
using DrawingColor = System.Drawing.Color;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Display-layer extension methods for the Drawing.Color ↔ Avalonia.Color boundary.
/// These live in the UI project because they reference Avalonia types,
/// keeping the Engine project free of UI framework dependencies.
/// </summary>
public static class ColorExtensions
{
    /// <summary>Converts an Avalonia color to an Avalonia brush.</summary>
    public static Avalonia.Media.IBrush ToBrush(this Avalonia.Media.Color color)
        => new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

    /// <summary>Converts a Drawing.Color (from the Engine) to an Avalonia.Color.</summary>
    public static AvColor ToAvaloniaColor(this DrawingColor color)
        => AvColor.FromArgb(color.A, color.R, color.G, color.B);
}
