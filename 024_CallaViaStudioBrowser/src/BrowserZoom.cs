/*
 * Converts a zoom factor to a CEF level as its log base 1.2, so 1.44 gives 2 and 1.0 gives 0.
 * Non-positive or non-finite factors throw.
 */
using System;
namespace CallaVia.Studio.Browser;
public static class BrowserZoom
{
    public static double ToCefLevel(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0.0)
        {
            throw new ArgumentOutOfRangeException("factor", "Browser zoom must be finite and positive.");
        }
        return Math.Log(factor) / Math.Log(1.2);
    }
}
