using System;
namespace CallaVia.Studio.Browser;
public readonly record struct BrowserViewportSize(int Width, int Height)
{
    /// <summary>
    /// Caps each side at 8192 and the total area at 8294400 pixels.
    /// </summary>
    public const int MaximumDimension = 8192;

    public const long MaximumPixels = 8294400L;

    public static BrowserViewportSize Constrain(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0.0 || height <= 0.0)
        {
            return new BrowserViewportSize(1, 1);
        }
        // First scale so the longer side is at most 8192, keeping aspect ratio; never scales up.
        double val = Math.Min(1.0, 8192.0 / Math.Max(width, height));
        width = Math.Max(1.0, width * val);
        height = Math.Max(1.0, height * val);
        // Then shrink both sides by the square root of the area ratio, e.g. 4000x4000 gives
        // 2880x2880.
        double val2 = Math.Min(1.0, Math.Sqrt(8294400.0 / (width * height)));
        return new BrowserViewportSize(Math.Max(1, (int)Math.Floor(width * val2)), Math.Max(1, (int)Math.Floor(height * val2)));
    }

    /// <summary>
    /// Returns a scale from 1 to 4 whose rounded-up physical size stays within both limits;
    /// non-finite input gives 1.
    /// </summary>
    public float ConstrainRenderScale(float scale)
    {
        if (!float.IsFinite(scale))
        {
            return 1f;
        }
        double val = Math.Min(8192.0 / (double)Math.Max(Width, Height), Math.Sqrt(8294400.0 / ((double)Width * (double)Height)));
        float num = (float)Math.Min(Math.Clamp(scale, 1f, 4f), Math.Max(1.0, val));
        // Float rounding and the ceiling in FitsPhysicalPixels can push the estimate just over the
        // limit, so a bisection follows.
        if (FitsPhysicalPixels(num))
        {
            return num;
        }
        float num2 = 1f;
        float num3 = num;
        // Twenty-four halvings narrow the gap to float precision; the lower bound always fits, so
        // that is what is returned.
        for (int i = 0; i < 24; i++)
        {
            float num4 = num2 + (num3 - num2) / 2f;
            if (FitsPhysicalPixels(num4))
            {
                num2 = num4;
            }
            else
            {
                num3 = num4;
            }
        }
        return num2;
    }

    private bool FitsPhysicalPixels(float scale)
    {
        double num = Math.Ceiling((double)Width * (double)scale);
        double num2 = Math.Ceiling((double)Height * (double)scale);
        if (num <= 8192.0 && num2 <= 8192.0)
        {
            return num * num2 <= 8294400.0;
        }
        return false;
    }
}
