/*
 * Resolves DrawingML color elements on a slide to "#"-prefixed hex strings. Build follows the
 * slide to its layout, master and theme. It collects the theme's color scheme into a palette keyed
 * by slot name, and it records a color map that translates bg1, tx1, bg2 and tx2 into palette
 * slots. ResolveColorContainer finds a base hex for a fill's color child and hands it, with that
 * color element, to ApplyModifiers for tint, shade, lumMod and lumOff. Both dictionaries are
 * filled once in Build and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed class PptxColorContext
{
    /// <summary>
    /// Theme slot name (dk1, lt1, accent1, ...) to six-digit hex without "#", matched
    /// case-insensitively; a slot whose theme entry has neither an srgbClr nor a sysClr with
    /// lastClr is absent.
    /// </summary>
    private readonly Dictionary<string, string> palette;
    /// <summary>
    /// Logical name (bg1, tx1, accent1, ...) to palette slot name; stays empty when no override and
    /// no master map exists, so Background1/Text1/Background2/Text2 then resolve to null.
    /// </summary>
    private readonly Dictionary<string, string> clrMap;

    private PptxColorContext(Dictionary<string, string> palette,
        Dictionary<string, string> clrMap)
    {
        this.palette = palette;
        this.clrMap = clrMap;
    }

    /// <summary>
    /// Every step uses null-conditional access, so a slide missing its layout, master or theme
    /// yields a context with empty dictionaries rather than an exception.
    /// </summary>
    public static PptxColorContext Build(SlidePart slidePart)
    {
        SlideMasterPart? master = slidePart.SlideLayoutPart?.SlideMasterPart;
        Theme? theme = master?.ThemePart?.Theme;
        Dictionary<string, string> palette =
            new(StringComparer.OrdinalIgnoreCase);
        ColorScheme? scheme = theme?.ThemeElements?.ColorScheme;
        if (scheme != null)
        {
            AddColor(palette, "dk1", scheme.Dark1Color);
            AddColor(palette, "lt1", scheme.Light1Color);
            AddColor(palette, "dk2", scheme.Dark2Color);
            AddColor(palette, "lt2", scheme.Light2Color);
            AddColor(palette, "accent1", scheme.Accent1Color);
            AddColor(palette, "accent2", scheme.Accent2Color);
            AddColor(palette, "accent3", scheme.Accent3Color);
            AddColor(palette, "accent4", scheme.Accent4Color);
            AddColor(palette, "accent5", scheme.Accent5Color);
            AddColor(palette, "accent6", scheme.Accent6Color);
            AddColor(palette, "hlink", scheme.Hyperlink);
            AddColor(palette, "folHlink", scheme.FollowedHyperlinkColor);
        }

        Dictionary<string, string> clrMap =
            new(StringComparer.OrdinalIgnoreCase);
        P.ColorMap? map;
        // The slide's own override wins; the layout's is tried only when the slide has none, and
        // the master's clrMap only when both are absent; an override element holding no
        // overrideClrMapping child gives null here and falls through.
        ColorMappingType? ovr = slidePart.Slide?.ColorMapOverride?.OverrideColorMapping;
        if (ovr == null)
        {
            ovr = slidePart.SlideLayoutPart?.SlideLayout?.
                ColorMapOverride?.OverrideColorMapping;
        }

        if (ovr != null)
        {
            clrMap["bg1"] = IndexKey(ovr.Background1);
            clrMap["tx1"] = IndexKey(ovr.Text1);
            clrMap["bg2"] = IndexKey(ovr.Background2);
            clrMap["tx2"] = IndexKey(ovr.Text2);
            clrMap["accent1"] = IndexKey(ovr.Accent1);
            clrMap["accent2"] = IndexKey(ovr.Accent2);
            clrMap["accent3"] = IndexKey(ovr.Accent3);
            clrMap["accent4"] = IndexKey(ovr.Accent4);
            clrMap["accent5"] = IndexKey(ovr.Accent5);
            clrMap["accent6"] = IndexKey(ovr.Accent6);
            clrMap["hlink"] = IndexKey(ovr.Hyperlink);
            clrMap["folHlink"] = IndexKey(ovr.FollowedHyperlink);
        }
        else if ((map = master?.SlideMaster?.ColorMap) != null)
        {
            clrMap["bg1"] = IndexKey(map.Background1);
            clrMap["tx1"] = IndexKey(map.Text1);
            clrMap["bg2"] = IndexKey(map.Background2);
            clrMap["tx2"] = IndexKey(map.Text2);
            clrMap["accent1"] = IndexKey(map.Accent1);
            clrMap["accent2"] = IndexKey(map.Accent2);
            clrMap["accent3"] = IndexKey(map.Accent3);
            clrMap["accent4"] = IndexKey(map.Accent4);
            clrMap["accent5"] = IndexKey(map.Accent5);
            clrMap["accent6"] = IndexKey(map.Accent6);
            clrMap["hlink"] = IndexKey(map.Hyperlink);
            clrMap["folHlink"] = IndexKey(map.FollowedHyperlink);
        }

        return new PptxColorContext(palette, clrMap);
    }

    /// <summary>
    /// Resolve the color child of a fill container (sRGB, scheme or system
    /// color) to a "#" prefixed hex string with lumMod / lumOff / tint /
    /// shade applied. Returns null when no color can be resolved.
    /// </summary>
    public string? ResolveColorContainer(OpenXmlElement? container)
    {
        if (container == null)
        {
            return null;
        }

        // An sRGB child is checked before scheme and system children, so it wins if several are
        // present; its value is not length-checked here, and ApplyModifiers passes any
        // non-six-character value through unchanged.
        RgbColorModelHex? hex = container.GetFirstChild<RgbColorModelHex>();
        if (hex?.Val?.Value != null)
        {
            return "#" + ApplyModifiers(hex.Val.Value!, hex);
        }

        SchemeColor? scheme = container.GetFirstChild<SchemeColor>();
        if (scheme?.Val?.Value is { } sv)
        {
            // When the scheme name is unmapped or its slot is missing from the palette, the method
            // returns null at once instead of trying a system color child.
            string? baseHex = ResolveSchemeBase(sv);
            if (baseHex == null)
            {
                return null;
            }

            return "#" + ApplyModifiers(baseHex, scheme);
        }

        SystemColor? sys = container.GetFirstChild<SystemColor>();
        // Only the cached lastClr value is used; a sysClr without lastClr resolves to null.
        if (sys?.LastColor?.Value != null)
        {
            return "#" + ApplyModifiers(sys.LastColor.Value!, sys);
        }

        return null;
    }

    /// <summary>
    /// bg1, tx1, bg2 and tx2 go through the color map first, while theme slot names index the
    /// palette directly. For example, with clrMap bg1 -&gt; lt1, Background1 returns
    /// palette["lt1"]. Any other value leaves slot null and returns null.
    /// </summary>
    private string? ResolveSchemeBase(SchemeColorValues val)
    {
        string? slot = null;
        if (val == SchemeColorValues.Background1)
        {
            slot = clrMap.GetValueOrDefault("bg1");
        }
        else if (val == SchemeColorValues.Text1)
        {
            slot = clrMap.GetValueOrDefault("tx1");
        }
        else if (val == SchemeColorValues.Background2)
        {
            slot = clrMap.GetValueOrDefault("bg2");
        }
        else if (val == SchemeColorValues.Text2)
        {
            slot = clrMap.GetValueOrDefault("tx2");
        }
        else if (val == SchemeColorValues.Dark1)
        {
            slot = "dk1";
        }
        else if (val == SchemeColorValues.Light1)
        {
            slot = "lt1";
        }
        else if (val == SchemeColorValues.Dark2)
        {
            slot = "dk2";
        }
        else if (val == SchemeColorValues.Light2)
        {
            slot = "lt2";
        }
        else if (val == SchemeColorValues.Accent1)
        {
            slot = "accent1";
        }
        else if (val == SchemeColorValues.Accent2)
        {
            slot = "accent2";
        }
        else if (val == SchemeColorValues.Accent3)
        {
            slot = "accent3";
        }
        else if (val == SchemeColorValues.Accent4)
        {
            slot = "accent4";
        }
        else if (val == SchemeColorValues.Accent5)
        {
            slot = "accent5";
        }
        else if (val == SchemeColorValues.Accent6)
        {
            slot = "accent6";
        }
        else if (val == SchemeColorValues.Hyperlink)
        {
            slot = "hlink";
        }
        else if (val == SchemeColorValues.FollowedHyperlink)
        {
            slot = "folHlink";
        }

        if (slot == null)
        {
            return null;
        }

        return palette.GetValueOrDefault(slot);
    }

    /// <summary>
    /// Prefers the srgbClr child, falls back to sysClr's lastClr, and otherwise leaves the key
    /// absent so later lookups return null.
    /// </summary>
    private static void AddColor(Dictionary<string, string> p, string key,
        Color2Type? c)
    {
        if (c == null)
        {
            return;
        }

        RgbColorModelHex? hex = c.GetFirstChild<RgbColorModelHex>();
        if (hex?.Val?.Value != null)
        {
            p[key] = hex.Val.Value!;
            return;
        }

        SystemColor? sys = c.GetFirstChild<SystemColor>();
        if (sys?.LastColor?.Value != null)
        {
            p[key] = sys.LastColor.Value!;
        }
    }

    /// <summary>
    /// A missing value and any value not listed below both map to "lt1".
    /// </summary>
    private static string IndexKey(EnumValue<ColorSchemeIndexValues>? v)
    {
        ColorSchemeIndexValues? x = v?.Value;
        if (!x.HasValue)
        {
            return "lt1";
        }

        if (x == ColorSchemeIndexValues.Dark1)
        {
            return "dk1";
        }

        if (x == ColorSchemeIndexValues.Light1)
        {
            return "lt1";
        }

        if (x == ColorSchemeIndexValues.Dark2)
        {
            return "dk2";
        }

        if (x == ColorSchemeIndexValues.Light2)
        {
            return "lt2";
        }

        if (x == ColorSchemeIndexValues.Accent1)
        {
            return "accent1";
        }

        if (x == ColorSchemeIndexValues.Accent2)
        {
            return "accent2";
        }

        if (x == ColorSchemeIndexValues.Accent3)
        {
            return "accent3";
        }

        if (x == ColorSchemeIndexValues.Accent4)
        {
            return "accent4";
        }

        if (x == ColorSchemeIndexValues.Accent5)
        {
            return "accent5";
        }

        if (x == ColorSchemeIndexValues.Accent6)
        {
            return "accent6";
        }

        if (x == ColorSchemeIndexValues.Hyperlink)
        {
            return "hlink";
        }

        if (x == ColorSchemeIndexValues.FollowedHyperlink)
        {
            return "folHlink";
        }

        return "lt1";
    }

    /// <summary>
    /// Walk the color element's children in document order. Tint and shade
    /// act on the running linear-RGB value (0..1); lumMod / lumOff are
    /// collected and applied to the HSL lightness afterwards.
    /// </summary>
    private static string ApplyModifiers(string baseHex, OpenXmlElement colorEl)
    {
        // Anything but exactly six characters is returned as given, with no modifiers applied.
        if (baseHex.Length != 6)
        {
            return baseHex;
        }

        int r = Convert.ToInt32(baseHex[..2], 16);
        int g = Convert.ToInt32(baseHex[2..4], 16);
        int b = Convert.ToInt32(baseHex[4..], 16);
        double? lumMod = null;
        double? lumOff = null;
        // Tint and shade are blended in linear light, so the channels leave sRGB gamma first and
        // are re-encoded before the HSL step.
        double fr = SrgbToLinear(r);
        double fg = SrgbToLinear(g);
        double fb = SrgbToLinear(b);

        // Tint and shade act on the running value in child order, so tint-then-shade differs from
        // shade-then-tint. A repeated lumMod or lumOff keeps only its last value, and both are
        // applied after every tint and shade whatever their position.
        foreach (OpenXmlElement child in colorEl.ChildElements)
        {
            switch (child)
            {
                case LuminanceModulation lm:
                    if (lm.Val?.Value is { } v1)
                    {
                        lumMod = v1 / 100000.0;
                    }
                    break;
                case LuminanceOffset lo:
                    if (lo.Val?.Value is { } v2)
                    {
                        lumOff = v2 / 100000.0;
                    }
                    break;
                case Tint t:
                    if (t.Val?.Value is { } v3)
                    {
                        // Each channel moves toward 1 by 1 - k. For example, a value of 40000
                        // gives k = 0.4, so linear 0 becomes 0.6, which LinearToSrgb encodes as
                        // 203.
                        double k = Math.Clamp(v3 / 100000.0, 0, 1);
                        fr = fr * k + 1 - k;
                        fg = fg * k + 1 - k;
                        fb = fb * k + 1 - k;
                    }
                    break;
                case Shade sh:
                    if (sh.Val?.Value is { } v4)
                    {
                        // Each channel is scaled toward 0. For example, a value of 50000 takes
                        // linear 1.0 to 0.5, which encodes as 188.
                        double k = Math.Clamp(v4 / 100000.0, 0, 1);
                        fr *= k;
                        fg *= k;
                        fb *= k;
                    }
                    break;
            }
        }

        r = LinearToSrgb(fr);
        g = LinearToSrgb(fg);
        b = LinearToSrgb(fb);

        // Lightness becomes l * lumMod + lumOff. For example, lumMod 75000 and lumOff 25000 on l =
        // 0.4 give 0.3 + 0.25 = 0.55; hue and saturation are kept.
        if (lumMod != null || lumOff != null)
        {
            (double h, double s, double l) = RgbToHsl(r, g, b);
            if (lumMod != null)
            {
                double mod = lumMod.Value;
                l *= mod;
            }

            if (lumOff != null)
            {
                double off = lumOff.Value;
                l += off;
            }

            l = Math.Clamp(l, 0, 1);
            (r, g, b) = HslToRgb(h, s, l);
        }

        // The clamp keeps each channel to two digits; "x2" writes lowercase hex, so (255, 128, 0)
        // becomes "ff8000".
        r = Math.Clamp(r, 0, 255);
        g = Math.Clamp(g, 0, 255);
        b = Math.Clamp(b, 0, 255);
        return $"{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// sRGB decoding curve: 0..255 maps to 0..1 linear, with a straight segment up to 0.04045 and a
    /// 2.4 power above it.
    /// </summary>
    private static double SrgbToLinear(int channel)
    {
        double srgb = channel / 255.0;
        return srgb <= 0.04045
            ? srgb / 12.92
            : Math.Pow((srgb + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Inverse of SrgbToLinear; the input is clamped to 0..1 first and the result is rounded to the
    /// nearest integer in 0..255.
    /// </summary>
    private static int LinearToSrgb(double value)
    {
        value = Math.Clamp(value, 0, 1);
        double srgb = value <= 0.0031308
            ? value * 12.92
            : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
        return (int)Math.Round(srgb * 255.0);
    }

    /// <summary>
    /// Returns h, s and l each in 0..1, with h as a fraction of a full turn. For example, (255, 0,
    /// 0) gives (0, 1, 0.5). A grey has d = 0 and gets s = 0 and h = 0.
    /// </summary>
    private static (double h, double s, double l) RgbToHsl(int r, int g, int b)
    {
        double rn = r / 255.0;
        double gn = g / 255.0;
        double bn = b / 255.0;
        double max = Math.Max(rn, Math.Max(gn, bn));
        double min = Math.Min(rn, Math.Min(gn, bn));
        double h = 0;
        double l = (max + min) / 2;
        double d = max - min;
        double s;
        if (d == 0)
        {
            s = 0;
        }
        else
        {
            s = l > 0.5
                ? d / (2 - max - min)
                : d / (max + min);
            if (max == rn)
            {
                // Adding 6 when green is below blue keeps the hue non-negative before the division
                // by 6.
                h = (gn - bn) / d + (gn < bn ? 6 : 0);
            }
            else if (max == gn)
            {
                h = (bn - rn) / d + 2;
            }
            else
            {
                h = (rn - gn) / d + 4;
            }
            h /= 6;
        }

        return (h, s, l);
    }

    /// <summary>
    /// With zero saturation all channels equal l. Otherwise the red and blue hues are offset by
    /// +1/3 and -1/3 from h and evaluated on the same p..q ramp.
    /// </summary>
    private static (int r, int g, int b) HslToRgb(double h, double s, double l)
    {
        double r;
        double g;
        double b;
        if (s == 0)
        {
            r = g = b = l;
        }
        else
        {
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            r = HueToRgb(p, q, h + 1.0 / 3);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1.0 / 3);
        }

        return ((int)Math.Round(r * 255), (int)Math.Round(g * 255),
            (int)Math.Round(b * 255));
    }

    /// <summary>
    /// The result rises from p to q over the first sixth, holds q until one half, falls back to p
    /// by two thirds and stays p afterwards. A single wrap is enough because callers pass t in
    /// -1/3..4/3.
    /// </summary>
    private static double HueToRgb(double p, double q, double t)
    {
        if (t < 0)
        {
            t += 1;
        }

        if (t > 1)
        {
            t -= 1;
        }

        if (t < 1.0 / 6)
        {
            return p + (q - p) * 6 * t;
        }

        if (t < 1.0 / 2)
        {
            return q;
        }

        if (t < 2.0 / 3)
        {
            return p + (q - p) * (2.0 / 3 - t) * 6;
        }

        return p;
    }
}
