/*
 * Handles Stream Deck transparency-step arguments of the form "target:delta", where target names
 * one of five studio colors and delta is a signed percentage. TryParse validates the argument,
 * GetColor picks the snapshot hex color for the target, and Apply shifts a color's alpha by the
 * delta.
 */
using System.Globalization;
using Avalonia.Media;

namespace CallaVia.Studio.Services.StreamDeck;

internal static class StreamDeckColorTransparency
{
    internal static bool TryParse(
        string? argument,
        out string target,
        out int delta)
    {
        target = string.Empty;
        delta = 0;
        if (argument is null)
        {
            return false;
        }

        // LastIndexOf takes the number from after the final colon. A separator at index 0 or -1
        // rejects an argument with an empty target or no colon.
        int separator = argument.LastIndexOf(':');
        if (separator <= 0)
        {
            return false;
        }

        target = argument[..separator];
        if (target is not ("drawing" or "text" or "background"
            or "shape-outline" or "shape-fill") ||
            !int.TryParse(
                argument.AsSpan(separator + 1),
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out delta))
        {
            return false;
        }

        // Zero is rejected as a step that changes nothing. "text:-150" fails the range check,
        // while "text:25" passes.
        return delta is >= -100 and <= 100 and not 0;
    }

    internal static Color Apply(Color color, int transparencyDelta)
    {
        // Worked example: A=204 gives 80, and a delta of 25 gives a target of 55. The new alpha is
        // round(55 × 2.55 = 140.25) = 140, so a positive delta lowers alpha.
        double currentTransparency = color.A * 100d / 255d;
        double targetTransparency = Math.Clamp(
            Math.Round(currentTransparency, MidpointRounding.AwayFromZero) - transparencyDelta,
            0,
            100);
        byte targetAlpha = (byte)Math.Round(
            targetTransparency * 255d / 100d,
            MidpointRounding.AwayFromZero);
        return Color.FromArgb(targetAlpha, color.R, color.G, color.B);
    }

    /// <summary>
    /// "background" and any other unrecognized target use the last arm. The shape targets fall back
    /// to the tool color and then the drawing color when unset.
    /// </summary>
    internal static string GetColor(StudioControlSnapshot snapshot, string target) =>
        target switch
        {
            "drawing" => snapshot.ToolColorHex ?? snapshot.DrawingColorHex,
            "shape-outline" => snapshot.ShapeOutlineColorHex
                ?? snapshot.ToolColorHex
                ?? snapshot.DrawingColorHex,
            "shape-fill" => snapshot.ShapeFillColorHex
                ?? snapshot.ToolColorHex
                ?? snapshot.DrawingColorHex,
            "text" => snapshot.TeleprompterTextColorHex,
            _ => snapshot.TeleprompterBackgroundColorHex
        };
}
