using System.Globalization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Reads the colour notations presentation files use: #RGB, #RRGGBB, #RRGGBBAA, rgb(r,g,b) and
/// rgba(r,g,b,a), with alpha as a 0..1 fraction.
/// </summary>
internal static class ExportColor
{
    internal static bool TryParse(string? value, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = green = blue = 0;
        alpha = 1;
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return false;
        if (text[0] == '#')
        {
            var hex = text[1..];
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
                return false;
            if (hex.Length == 6) packed = (packed << 8) | 0xFF;
            red = (byte)(packed >> 24);
            green = (byte)(packed >> 16);
            blue = (byte)(packed >> 8);
            alpha = (byte)packed / 255d;
            return true;
        }
        var open = text.IndexOf('(');
        if (open < 0 || text[^1] != ')') return false;
        var function = text[..open].Trim().ToLowerInvariant();
        var parts = text[(open + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
        if (function is not ("rgb" or "rgba") || parts.Length != (function == "rgba" ? 4 : 3)) return false;
        var channels = new byte[3];
        for (var i = 0; i < 3; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var channel)
                || !double.IsFinite(channel) || channel is < 0 or > 255)
                return false;
            channels[i] = (byte)Math.Round(channel);
        }
        if (parts.Length == 4 && (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out alpha)
            || !double.IsFinite(alpha) || alpha is < 0 or > 1))
            return false;
        (red, green, blue) = (channels[0], channels[1], channels[2]);
        return true;
    }
}
