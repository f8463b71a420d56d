/*
 * Parses a CSS border-radius value into per-corner radii given as fractions of the element's width
 * (horizontal) and height (vertical). TryParse splits at the slash, TryExpandAxis expands each
 * side's tokens to four corners, and TryParseToken normalizes each token; any malformed piece
 * makes the parse return false.
 */
using System.Globalization;

namespace CallaVia.Studio.Domain.Elements;

public static class CssCornerRadius
{
    public static bool TryParse(string? css, double width, double height, double pixelScale, out NormalizedCornerRadii radii)
    {
        radii = default;
        if (string.IsNullOrWhiteSpace(css) || width <= 0 || height <= 0)
        {
            return false;
        }

        // Only the first slash splits, so a second slash stays in the vertical part and fails to
        // parse as a number.
        string[] parts = css.Split('/', 2, StringSplitOptions.TrimEntries);
        if (!TryExpandAxis(parts[0], width, pixelScale, out double[] horizontal))
        {
            return false;
        }

        // Without a slash the horizontal tokens are reused, normalized against height instead of
        // width.
        if (!TryExpandAxis(parts.Length == 2 ? parts[1] : parts[0], height, pixelScale, out double[] vertical))
        {
            return false;
        }

        radii = new NormalizedCornerRadii(
            horizontal[0], vertical[0],
            horizontal[1], vertical[1],
            horizontal[2], vertical[2],
            horizontal[3], vertical[3]).Clamp();
        // Radii that all clamp to zero, as in "0", still return false.
        return !radii.IsEmpty;
    }

    private static bool TryExpandAxis(string css, double extent, double pixelScale, out double[] expanded)
    {
        expanded = new double[4];
        string[] tokens = css.Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // One to four tokens expand in the order top-left, top-right, bottom-right, bottom-left;
        // "1px 2px 3px" gives 1, 2, 3, 2.
        if (tokens.Length is < 1 or > 4)
        {
            return false;
        }

        double[] values = new double[tokens.Length];
        for (int index = 0; index < tokens.Length; index++)
        {
            if (!TryParseToken(tokens[index], extent, pixelScale, out values[index]))
            {
                return false;
            }
        }

        (expanded[0], expanded[1], expanded[2], expanded[3]) = tokens.Length switch
        {
            1 => (values[0], values[0], values[0], values[0]),
            2 => (values[0], values[1], values[0], values[1]),
            3 => (values[0], values[1], values[2], values[1]),
            _ => (values[0], values[1], values[2], values[3])
        };
        return true;
    }

    private static bool TryParseToken(string token, double extent, double pixelScale, out double normalized)
    {
        normalized = 0;
        bool percentage = token.EndsWith('%');
        bool pixels = token.EndsWith("px", StringComparison.OrdinalIgnoreCase);
        string number = percentage ? token[..^1] : pixels ? token[..^2] : token;
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value) || value < 0)
        {
            return false;
        }

        // Pixel and unitless values scale by pixelScale over the extent: "50px" at scale 1 on
        // width 200 gives 0.25.
        normalized = percentage ? value / 100d : value * pixelScale / extent;
        return double.IsFinite(normalized);
    }
}
