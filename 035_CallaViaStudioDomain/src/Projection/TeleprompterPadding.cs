/*
 * Converts a horizontal teleprompter inset to pixels, either as a percentage of the given width or
 * from a pixel value when no finite percentage is given.
 */
namespace CallaVia.Studio.Domain.Projection;

/// <summary>Converts teleprompter horizontal insets between percentages and pixels.</summary>
public static class TeleprompterPadding
{
    public const double ReferenceWidth = 1920;
    public const double MaximumPercent = 40;

    public static double NormalizePercent(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, MaximumPercent) : 0;

    public static double Resolve(double width, double? percent, double legacyPixels)
    {
        if (!double.IsFinite(width) || width <= 1) return 0;
        var resolved = percent is { } value && double.IsFinite(value) ? width * (NormalizePercent(value) / 100d)
            : double.IsFinite(legacyPixels) ? Math.Max(0, legacyPixels) : 0;
        // A width of 1 or less returns 0 earlier; the cap is 40% of width and at most half of
        // width minus one, so width 1920 at 50% gives 768.
        return Math.Clamp(resolved, 0, Math.Min(width * 0.4, (width - 1) / 2));
    }
}
