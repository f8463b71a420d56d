/*
 * Turns shape descriptions into figure settings: a figure type name, a border and fill parameter
 * dictionary, an SVG outline for the figure, and invariant number text. Callers pick a type with
 * MapShapeToFigureType and pass it to BuildSvgBody.
 */
using System.Globalization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static class JpresFigureMapper
{
    /// <summary>
    /// Unknown shape names fall back to "rectangle". "line" gives null, so callers must handle a
    /// shape with no figure type.
    /// </summary>
    internal static string? MapShapeToFigureType(string shape) => shape switch
    {
        "roundRect" => "rectangleRounded",
        "ellipse" or "circle" => "circle",
        "triangle" => "triangleIsosceles",
        "parallelogram" => "parallelogram",
        "trapezoid" => "trapeze",
        "message" => "noteRounded",
        "chevron" => "arrowRight",
        "line" => null,
        _ => "rectangle"
    };

    internal static Dictionary<string, object> BuildParameters(
        string? fill, string? stroke, double? strokeWidth)
    {
        var hasFill = !string.IsNullOrWhiteSpace(fill);
        var hasStroke = !string.IsNullOrWhiteSpace(stroke);
        // A stroke colour always gives a border at least 1 wide. A null, zero or negative width
        // counts as 1. Examples: 2.6 gives 3, 0.4 rounds to 0 and is raised to 1, and 2.5 gives 2
        // because Math.Round rounds halves to even.
        var borderWidth = hasStroke
            ? Math.Max(1, (int)Math.Round(strokeWidth is > 0 ? strokeWidth.Value : 1))
            : 0;
        return new Dictionary<string, object>
        {
            ["borderType"] = hasStroke ? "solid" : "none",
            ["borderColor"] = hasStroke ? stroke! : string.Empty,
            ["borderWidth"] = borderWidth,
            ["backgroundFillType"] = hasFill ? "single" : "none",
            ["backgroundColor1"] = hasFill ? fill! : string.Empty,
            ["backgroundColor2"] = hasFill ? fill! : string.Empty,
            ["gradientDirection"] = "to right",
            ["reflectionType"] = "none"
        };
    }

    /// <summary>
    /// Every outline lies inside a 100 by 100 viewBox, inset by 1 unit, and fills through the
    /// gradient with id "gradient". The gradient's stops carry no colours here.
    /// </summary>
    internal static string BuildSvgBody(string figureType)
    {
        var shape = figureType switch
        {
            "circle" =>
                "<ellipse id=\"figure\" cx=\"50\" cy=\"50\" rx=\"49\" ry=\"49\" fill=\"url(#gradient)\"/>",
            "triangleIsosceles" =>
                "<path id=\"figure\" d=\"M50 1 L99 99 H1 Z\" fill=\"url(#gradient)\"/>",
            "parallelogram" =>
                "<path id=\"figure\" d=\"M21 1 H99 L79 99 H1 Z\" fill=\"url(#gradient)\"/>",
            "trapeze" =>
                "<path id=\"figure\" d=\"M21 1 H79 L99 99 H1 Z\" fill=\"url(#gradient)\"/>",
            "arrowRight" =>
                "<path id=\"figure\" d=\"M1 25 H65 V1 L99 50 L65 99 V75 H1 Z\" fill=\"url(#gradient)\"/>",
            "noteRounded" =>
                "<path id=\"figure\" d=\"M10 1 H90 Q99 1 99 10 V75 Q99 84 90 84 H58 L42 99 V84 H10 Q1 84 1 75 V10 Q1 1 10 1 Z\" fill=\"url(#gradient)\"/>",
            "rectangleRounded" =>
                "<rect id=\"figure\" x=\"1\" y=\"1\" width=\"98\" height=\"98\" rx=\"10\" fill=\"url(#gradient)\"/>",
            _ =>
                "<rect id=\"figure\" x=\"1\" y=\"1\" width=\"98\" height=\"98\" fill=\"url(#gradient)\"/>"
        };
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\">" +
               "<defs><linearGradient id=\"gradient\"><stop offset=\"0\"/><stop offset=\"1\"/></linearGradient></defs>" +
               shape + "</svg>";
    }

    /// <summary>
    /// Keeps at most three decimals, with a dot separator, whatever the current culture. For
    /// example, 1.23456 gives "1.235" and 2.0 gives "2".
    /// </summary>
    internal static string FormatNumber(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
