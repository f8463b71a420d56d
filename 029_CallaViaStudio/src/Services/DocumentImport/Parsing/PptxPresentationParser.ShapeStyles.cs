/*
 * Turns the shape properties of a PresentationML shape into a flat dictionary of drawing keys, and
 * supplies geometry helpers for shapes that need more than a named primitive.
 * ExtractShapeProperties does the following in order: it maps the preset geometry to a short shape
 * name, resolves fill and outline colors, converts the outline width from EMU to points, adds a
 * corner radius for rounded rectangles, and appends any outer shadow. Colors are resolved through
 * the optional _colorCtx first, with a raw hex or fixed scheme-color fallback. When alpha is below
 * 1 they become CSS rgba strings. The remaining helpers decide whether triangle or arrow presets
 * need image rendering, read "val N" adjustment guides, and build a right-arrow path whose numbers
 * must be finite.
 */
using System.Globalization;
using System.Drawing;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Parses a PPTX file into a DocumentManifest with PackageEntry objects.
/// Handles multi-level placeholder inheritance (slide → layout → master),
/// font size scaling (normAutofit), and SmartArt-aware text exclusion.
/// </summary>
public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Returns where the box's top-left corner ends up after rotating the box about its center. It
    /// rotates the half-extent vector (rx, ry) by the angle and subtracts the result from the
    /// center. Example: offset (0,0), extent 100x50, 90°: center (50,25), x = -25, y = 50, result
    /// (75,-25).
    /// </summary>
    internal static (double x, double y) CenterPivotToTopLeft(
        double offX,
        double offY,
        double extW,
        double extH,
        double rotationDegrees)
    {
        // Angles within 0.01 degrees count as unrotated, which avoids trigonometric rounding noise
        // on the offset.
        if (Math.Abs(rotationDegrees) < 0.01) return (offX, offY);

        double centerX = offX + extW / 2;
        double centerY = offY + extH / 2;
        double radians = rotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double rx = extW / 2;
        double ry = extH / 2;
        double x = rx * cos - ry * sin;
        double y = rx * sin + ry * cos;

        return (centerX - x, centerY - y);
    }

    /// <summary>
    /// Only center, right and justified are distinguished. Every other value, including distributed
    /// and low-justified, falls through to "left".
    /// </summary>
    private static string MapTextAlignment(A.TextAlignmentTypeValues alignment)
    {
        if (alignment == A.TextAlignmentTypeValues.Center) return "center";
        if (alignment == A.TextAlignmentTypeValues.Right) return "right";
        if (alignment == A.TextAlignmentTypeValues.Justified) return "justify";

        return "left";
    }

    /// <summary>
    /// Extract shape geometry and styling from a shape element for decorative shape import.
    /// Reads the shape's ShapeProperties (preset geometry, fill color, outline color, outline width)
    /// and maps them to layout element property keys.
    /// </summary>
    private Dictionary<string, object>? ExtractShapeProperties(P.Shape shape)
    {
        P.ShapeProperties? spProps = shape.ShapeProperties;
        // A shape without spPr yields null, so the caller gets no style dictionary at all.
        if (spProps is null) return null;

        A.PresetGeometry? presetGeom = spProps.GetFirstChild<A.PresetGeometry>();
        // A missing preset geometry, as with custom geometry, passes null and maps to "rect".
        string shapeType = MapShapeType(presetGeom?.Preset?.Value);

        string? fillColor = ExtractFillColor(spProps);
        string? strokeColor = ExtractOutlineColor(spProps);
        double strokeWidth = ExtractOutlineWidth(spProps);

        var props = new Dictionary<string, object>
        {
            ["shape"] = shapeType,
        };

        if (fillColor is not null)
            props["fill"] = fillColor;

        if (strokeColor is not null)
            props["stroke"] = strokeColor;

        // Always record the author's pen width.
        props["strokeWidth"] = strokeWidth;

        if (shapeType == "roundRect")
        {
            // The radius is stored as a fraction of the shorter side, not in pixels.
            props["cornerRadius"] = ExtractRoundRectRadius(presetGeom);
        }

        // Shadow keys are added only when the effect list contains an outer shadow.
        AppendOuterShadow(spProps, props);

        return props;
    }

    /// <summary>
    /// Five presets are recognized. Any other preset, and an absent one, becomes "rect".
    /// </summary>
    private static string MapShapeType(A.ShapeTypeValues? shapeType)
    {
        if (shapeType is null)
            return "rect";

        if (shapeType == A.ShapeTypeValues.RoundRectangle)
            return "roundRect";
        if (shapeType == A.ShapeTypeValues.Rectangle)
            return "rect";
        if (shapeType == A.ShapeTypeValues.Ellipse)
            return "ellipse";
        if (shapeType == A.ShapeTypeValues.Line)
            return "line";
        if (shapeType == A.ShapeTypeValues.Triangle)
            return "triangle";

        return "rect";
    }

    /// <summary>
    /// Right triangles always return true. Isosceles triangles return true only when the apex is
    /// off center or the shape is flipped horizontally or vertically. A non-"val" adjustment makes
    /// ExtractTriangleApex throw, and that exception propagates to the caller.
    /// </summary>
    private static bool RequiresTriangleImage(P.ShapeProperties? properties)
    {
        A.PresetGeometry? preset = properties?.GetFirstChild<A.PresetGeometry>();
        if (preset?.Preset?.Value == A.ShapeTypeValues.RightTriangle)
            return true;
        if (preset?.Preset?.Value != A.ShapeTypeValues.Triangle)
            return false;

        return ExtractTriangleApex(preset) != 0.5
            || properties?.Transform2D?.HorizontalFlip?.Value == true
            || properties?.Transform2D?.VerticalFlip?.Value == true;
    }

    private static double ExtractTriangleApex(A.PresetGeometry? preset)
    {
        // The "adj" guide holds the apex position in hundred-thousandths of the width, so "val
        // 25000" gives 0.25.
        string? adjustment = preset?.AdjustValueList
            ?.Elements<A.ShapeGuide>().FirstOrDefault(guide => guide.Name?.Value == "adj")?.Formula?.Value;
        // No guide means the default centered apex, 0.5.
        if (adjustment is null) return 0.5;

        if (adjustment.StartsWith("val ", StringComparison.Ordinal)
            && int.TryParse(adjustment.AsSpan(4),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int apexPercentage))
        {
            return Math.Clamp(apexPercentage / 100000.0, 0.0, 1.0);
        }

        // Unlike the round-rect and arrow readers, an unparseable formula here is an error rather
        // than a fallback.
        throw new InvalidDataException($"Unsupported triangle adjustment: {adjustment}");
    }

    /// <summary>
    /// Extract the corner radius from a roundRect preset geometry's adjust value list.
    /// The adj value is a fraction of min(width, height), capped at 0.5 (pill shape).
    /// Returns the fraction value, not pixels.
    /// </summary>
    private static double ExtractRoundRectRadius(A.PresetGeometry? presetGeom)
    {
        // Example: "val 10000" gives 0.1, and "val 70000" is clamped to 0.5.
        A.ShapeGuide? adj = presetGeom?.AdjustValueList?.Elements<A.ShapeGuide>()
            .FirstOrDefault(g => g.Name?.Value == "adj");

        string? formula = adj?.Formula?.Value;
        if (formula is not null && formula.StartsWith("val ", StringComparison.Ordinal) &&
            int.TryParse(formula.AsSpan(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int adjVal))
        {
            return Math.Clamp(adjVal / 100000.0, 0.0, 0.5);
        }

        // Used when the guide is missing or its formula is not "val N".
        return 0.16667;
    }

    private void AppendOuterShadow(OpenXmlCompositeElement spProps, Dictionary<string, object> props)
    {
        OuterShadow? shadow = spProps.GetFirstChild<EffectList>()?.GetFirstChild<OuterShadow>();
        if (shadow is null) return;

        // Falls back to black when there is no color context or it resolves nothing. Alpha is read
        // from the color child of the shadow element itself.
        string shadowColor = _colorCtx?.ResolveColorContainer(shadow) ?? "#000000";
        props["shadowColor"] = ToCssColor(shadowColor, ExtractAlphaFraction(shadow));
        // BlurRadius and Distance are in EMU (12700 per point). Direction is in 60000ths of a
        // degree and is converted to radians. Example: distance 38100 (3 pt) at 2700000 (45°)
        // gives dx = dy ≈ 2.12.
        double blur = (shadow.BlurRadius?.Value ?? 0) / 12700.0;
        double distance = (shadow.Distance?.Value ?? 0) / 12700.0;
        double direction = (shadow.Direction?.Value ?? 0) / 60000.0 * Math.PI / 180.0;
        props["shadowBlur"] = blur;
        props["shadowDx"] = distance * Math.Cos(direction);
        props["shadowDy"] = distance * Math.Sin(direction);
    }

    private string? ExtractFillColor(OpenXmlCompositeElement spProps)
    {
        // Only a solid fill is read. Gradient or pattern fills return null, so no "fill" key is
        // written.
        SolidFill? solidFill = spProps.GetFirstChild<SolidFill>();
        return ExtractColorFromFill(solidFill);
    }

    private string? ExtractOutlineColor(OpenXmlCompositeElement spProps)
    {
        // The stroke color comes from the solid fill inside the ln element.
        Outline? outline = spProps?.GetFirstChild<Outline>();
        SolidFill? solidFill = outline?.GetFirstChild<SolidFill>();
        return ExtractColorFromFill(solidFill);
    }

    private static double ExtractOutlineWidth(OpenXmlCompositeElement spProps)
    {
        Outline? outline = spProps?.GetFirstChild<Outline>();
        // Example: 25400 EMU gives 2 pt. Negative widths are clamped to 0.
        if (outline?.Width is not null)
        {
            // OpenXML width is in EMU (English Metric Units)
            // 12700 EMU = 1 point
            return Math.Max(0.0, outline.Width.Value / 12700.0);
        }

        // Default outline width if not specified
        return 2.0;
    }

    private string? ExtractColorFromFill(SolidFill? solidFill)
    {
        if (solidFill is null) return null;

        // Prefer context-aware resolution when available (theme + color map)
        string? color = _colorCtx?.ResolveColorContainer(solidFill);
        // The raw fallback checks an sRGB hex color first and then a scheme color mapped to fixed
        // values.
        if (color is null)
        {
            // Fallback to raw extraction without theme context
            RgbColorModelHex? hexColor = solidFill.GetFirstChild<RgbColorModelHex>();
            if (hexColor?.Val?.Value is not null)
            {
                // The hex value is not validated. ToCssColor returns anything that is not exactly
                // "#RRGGBB" unchanged, so its alpha is dropped.
                color = "#" + hexColor.Val.Value;
            }
            else
            {
                SchemeColor? schemeColor = solidFill.GetFirstChild<SchemeColor>();
                if (schemeColor?.Val?.Value is not null)
                    color = MapSchemeColor(schemeColor.Val.Value);
            }
        }

        if (color is null)
            return null;

        return ToCssColor(color, ExtractAlphaFraction(solidFill));
    }

    /// <summary>
    /// Takes the first srgbClr, then schemeClr, then sysClr child. Alpha is in thousandths of a
    /// percent, so 50000 gives 0.5, and a missing alpha gives 1.
    /// </summary>
    private static double ExtractAlphaFraction(OpenXmlElement? container)
    {
        OpenXmlElement? colorNode = (OpenXmlElement?)container?.GetFirstChild<RgbColorModelHex>()
            ?? (OpenXmlElement?)container?.GetFirstChild<SchemeColor>()
            ?? container?.GetFirstChild<SystemColor>();
        int alpha = colorNode?.GetFirstChild<A.Alpha>()?.Val?.Value ?? 100000;
        return Math.Clamp(alpha / 100000.0, 0.0, 1.0);
    }

    private static string ToCssColor(string hex, double alpha)
    {
        // Opaque colors and strings that are not "#RRGGBB" pass through as they are.
        if (alpha >= 1.0 || hex.Length != 7 || hex[0] != '#') return hex;
        int r = Convert.ToInt32(hex.Substring(1, 2), 16);
        int g = Convert.ToInt32(hex.Substring(3, 2), 16);
        int b = Convert.ToInt32(hex.Substring(5, 2), 16);
        // Example: "#FF8000" with alpha 0.5 gives "rgba(255,128,0,0.5)". The invariant culture
        // keeps the decimal point.
        return string.Create(CultureInfo.InvariantCulture, $"rgba({r},{g},{b},{Math.Round(alpha, 4)})");
    }

    /// <summary>
    /// Used only when no color context resolves the color. Scheme values not listed here get
    /// "#333333".
    /// </summary>
    private static string MapSchemeColor(SchemeColorValues color)
    {
        if (color == SchemeColorValues.Text1 || color == SchemeColorValues.Dark1)
            return "#000000";
        if (color == SchemeColorValues.Background1 || color == SchemeColorValues.Light1)
            return "#FFFFFF";

        // Accent colors
        if (color == SchemeColorValues.Accent1)
            return "#4472C4";
        if (color == SchemeColorValues.Accent2)
            return "#ED7D31";
        if (color == SchemeColorValues.Accent3)
            return "#A5A5A5";
        if (color == SchemeColorValues.Accent4)
            return "#FFC000";
        if (color == SchemeColorValues.Accent5)
            return "#5B9BD5";
        if (color == SchemeColorValues.Accent6)
            return "#70AD47";

        // Default fallback
        return "#333333";
    }

    /// <summary>
    /// Home-plate and right-arrow presets are drawn through the arrow path rather than as a named
    /// shape.
    /// </summary>
    private static bool RequiresArrowImage(P.ShapeProperties? properties)
    {
        A.ShapeTypeValues? preset = properties?.GetFirstChild<A.PresetGeometry>()?.Preset?.Value;
        return preset == A.ShapeTypeValues.HomePlate || preset == A.ShapeTypeValues.RightArrow;
    }

    /// <summary>
    /// Reads the guide with the given name as "val N" with a double parse. A missing guide, a
    /// non-"val" formula, or a non-finite value all return the fallback instead of throwing.
    /// </summary>
    private static double PresetAdjustment(A.PresetGeometry? preset, string name, double fallback)
    {
        string? formula = preset?.GetFirstChild<A.AdjustValueList>()?.Elements<A.ShapeGuide>()
            .FirstOrDefault(guide => guide.Name?.Value == name)?.Formula?.Value;
        return formula is not null && formula.StartsWith("val ", StringComparison.Ordinal)
            && double.TryParse(formula.AsSpan(4), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value)
            ? value : fallback;
    }

    private static double PresetArrowHeadWidth(A.PresetGeometry? preset, double width, double height)
    {
        // Home-plate keeps its head size in "adj" and the right arrow keeps it in "adj2". Both
        // default to 50000.
        string adjustment = preset?.Preset?.Value == A.ShapeTypeValues.HomePlate ? "adj" : "adj2";
        // Example: width 200, height 100, adjustment 50000 gives 100 × 0.5 = 50, kept within 0 to
        // width.
        return Math.Clamp(Math.Min(width, height) * PresetAdjustment(preset, adjustment, 50000.0) / 100000.0, 0.0, width);
    }

    private static string RightArrowPath(A.PresetGeometry? preset, double width, double height, double x)
    {
        // x is where the head begins. The body height is the adj1 fraction of the height, and half
        // of it sits on each side of the midline. Example: height 100 with adj1 50000 gives
        // halfBody 25, top 25, bottom 75.
        double halfBody = height * Math.Clamp(PresetAdjustment(preset, "adj1", 50000.0), 0.0, 100000.0) / 200000.0;
        double top = height / 2 - halfBody, bottom = height / 2 + halfBody;
        // Seven points: the body runs from 0 to x, the head spans the full height at x, and the
        // tip is at (width, height/2).
        return $"M0 {Number(top)} L{Number(x)} {Number(top)} L{Number(x)} 0 L{Number(width)} {Number(height / 2)} L{Number(x)} {Number(height)} L{Number(x)} {Number(bottom)} L0 {Number(bottom)} Z";
    }

    private static string Number(double value)
    {
        if (!double.IsFinite(value))
            throw new InvalidDataException("Non-finite shape coordinate.");
        // "G17" round-trips the double exactly. The check above keeps NaN and Infinity out of path
        // strings.
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    private static double ReadCoordinate(OpenXmlElement point, string name)
    {
        // Matches the attribute by local name only. A missing attribute gives a null value, which
        // fails the parse and throws.
        string? value = point.GetAttributes().FirstOrDefault(a => a.LocalName == name).Value;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
            || !double.IsFinite(result))
        {
            throw new InvalidDataException($"Unsupported custom shape coordinate: {value}");
        }
        return result;
    }
}
