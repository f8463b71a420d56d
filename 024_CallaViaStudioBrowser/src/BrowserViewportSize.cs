/*
 * Keeps a viewport and its render scale within 8192 pixels per side and a total pixel budget.
 * Constrain shrinks first by the longer side and then by area, keeping the aspect ratio.
 * ConstrainRenderScale caps a device scale so that the scaled, rounded-up size still fits.
 */
using System;
namespace CallaVia.Studio.Browser;
public readonly record struct BrowserViewportSize(int Width, int Height)
{
    public const int MaximumDimension = 8192;

    public const long MaximumPixels = 8294400L;

    public static BrowserViewportSize Constrain(double width, double height)
    {
        // Non-finite or non-positive input yields 1x1 instead of throwing.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0.0 || height <= 0.0)
        {
            return new BrowserViewportSize(1, 1);
        }
        double dimensionScale = Math.Min(1.0, MaximumDimension / Math.Max(width, height));
        width = Math.Max(1.0, width * dimensionScale);
        height = Math.Max(1.0, height * dimensionScale);
        // Example: 10000x5000 first scales by 0.8192 to 8192x4096, about 33.5M pixels. The area
        // scale of about 0.4972 then floors the size to 4072x2036.
        double areaScale = Math.Min(1.0, Math.Sqrt(MaximumPixels / (width * height)));
        return new BrowserViewportSize(Math.Max(1, (int)Math.Floor(width * areaScale)), Math.Max(1, (int)Math.Floor(height * areaScale)));
    }

    public float ConstrainRenderScale(float scale)
    {
        if (!float.IsFinite(scale))
        {
            return 1f;
        }
        double maximumScale = Math.Min(MaximumDimension / (double)Math.Max(Width, Height), Math.Sqrt(MaximumPixels / ((double)Width * Height)));
        // The request is clamped to 1..4 and to the computed maximum, but never below 1, even when
        // the viewport is already at the limit.
        float candidate = (float)Math.Min(Math.Clamp(scale, 1f, 4f), Math.Max(1.0, maximumScale));
        if (FitsPhysicalPixels(candidate))
        {
            return candidate;
        }
        // Ceiling rounding can push the computed maximum just past the limit. A 24-step bisection
        // from 1 to the candidate then returns the largest scale it found to fit.
        float low = 1f;
        float high = candidate;
        for (int i = 0; i < 24; i++)
        {
            float middle = low + (high - low) / 2f;
            if (FitsPhysicalPixels(middle))
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }
        return low;
    }

    private bool FitsPhysicalPixels(float scale)
    {
        double physicalWidth = Math.Ceiling((double)Width * scale);
        double physicalHeight = Math.Ceiling((double)Height * scale);
        if (physicalWidth <= MaximumDimension && physicalHeight <= MaximumDimension)
        {
            return physicalWidth * physicalHeight <= MaximumPixels;
        }
        return false;
    }
}
