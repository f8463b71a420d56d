/*
 * Converts a plain shape or ellipse element into a figure made of a type name, a standalone SVG
 * document and JSON parameters for fill and line. Create rejects rotated, shadowed, callout,
 * non-straight, per-corner-rounded and fractional-thickness shapes, returning null for them. It
 * then maps the shape kind to a type string and builds a drawing rectangle relative to the
 * element's bounds. Rectangles and ellipses are written as native SVG elements, and the remaining
 * kinds as path data produced by GeometricShapePath.
 */
using SkiaSharp;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed record JpresNativeFigure(string Type, string Body,
    JsonObject Parameters)
{
    internal static JpresNativeFigure? Create(SceneElement source)
    {
        // Rotation must be a whole multiple of 360 (360 passes, 90 fails), and thickness must be
        // integral (2 passes, 1.5 fails).
        if (source.Properties is not GeometricProperties p ||
            source.Type is not Domain.Elements.ElementType.Shape and not Domain.Elements.ElementType.Ellipse ||
            source.Rotation % 360f != 0f || p.HasShadow || p.HasCallout ||
            p.LineStyle != GeometricLineStyle.Straight ||
            !p.CornerRadii.IsEmpty || p.Thickness % 1f != 0f)
        {
            return null;
        }
        var kind = source.Type == Domain.Elements.ElementType.Ellipse
            ? GeometricShapeKind.Ellipse : p.ShapeKind;
        // A Rectangle whose CornerRadius is not positive maps to "rectangle". One with a positive
        // radius falls through to "rectangleRounded". Kinds with no mapping yield null.
        var type = kind switch
        {
            GeometricShapeKind.Rectangle when !(p.CornerRadius > 0) &&
                p.CornerRadii.IsEmpty => "rectangle",
            GeometricShapeKind.Rectangle or GeometricShapeKind.RoundedRectangle => "rectangleRounded",
            GeometricShapeKind.Ellipse => "circle",
            GeometricShapeKind.Triangle => "triangleIsosceles",
            GeometricShapeKind.Parallelogram => "parallelogram",
            GeometricShapeKind.Trapezoid => "trapeze",
            GeometricShapeKind.Arrow => "arrowRight",
            _ => null
        };
        if (type is null || source.Bounds.Width <= 0.0 ||
            source.Bounds.Height <= 0.0)
        {
            return null;
        }
        var bounds = source.Bounds;
        // The min/max pairing tolerates reversed start and end points. For example, StartX 300,
        // EndX 100 and bounds.X 100 give Left 0 and Right 200.
        var rect = new SKRect((float)(Math.Min(p.StartX, p.EndX) - bounds.X),
            (float)(Math.Min(p.StartY, p.EndY) - bounds.Y),
            (float)(Math.Max(p.StartX, p.EndX) - bounds.X),
            (float)(Math.Max(p.StartY, p.EndY) - bounds.Y));
        // Both paths are created and disposed together, but only one of them is filled in,
        // depending on the element type.
        using var geometry = new GeometricShapePath();
        using var oval = new SKPath();
        if (source.Type == Domain.Elements.ElementType.Ellipse)
        {
            oval.AddOval(rect);
        }
        else
        {
            geometry.Update(rect, p);
        }
        var path = source.Type == Domain.Elements.ElementType.Ellipse
            ? oval : geometry.Path;
        // HasFill is relied on to mean FillR, FillG and FillB hold values. A missing alpha
        // defaults to opaque 255.
        var fill = p.HasFill ? Color(p.FillR!.Value, p.FillG!.Value,
            p.FillB!.Value, p.FillA ?? 255) : null;
        // A line colour is set only when the thickness is positive, so a zero-width outline
        // produces no stroke.
        var line = p.Thickness > 0 ? Color(p.ColorR, p.ColorG, p.ColorB, p.ColorA) : null;
        var parameters = JsonSerializer.SerializeToNode(
            JpresFigureMapper.BuildParameters(fill, line, p.Thickness))!.AsObject();
        // The viewBox equals the element size, so SVG coordinates are element-local units.
        var view = FormattableString.Invariant($"0 0 {bounds.Width:R} {bounds.Height:R}");
        var style = "id=\"figure\" fill=\"url(#gradient)\" stroke-linejoin=\"round\" stroke-linecap=\"round\"";
        // CornerRadius is a fraction of the shorter side: 0.25 on a 200x100 rect gives 25.
        var radius = p.CornerRadius * Math.Min(rect.Width, rect.Height);
        string svg = kind switch
        {
            GeometricShapeKind.Rectangle or GeometricShapeKind.RoundedRectangle =>
                FormattableString.Invariant($"<rect {style} x=\"{rect.Left:R}\" y=\"{rect.Top:R}\" width=\"{rect.Width:R}\" height=\"{rect.Height:R}\" rx=\"{radius:R}\" ry=\"{radius:R}\"/>"),
            GeometricShapeKind.Ellipse => FormattableString.Invariant($"<ellipse {style} cx=\"{rect.MidX:R}\" cy=\"{rect.MidY:R}\" rx=\"{rect.Width / 2f:R}\" ry=\"{rect.Height / 2f:R}\"/>"),
            _ => $"<path {style} d=\"{path.ToSvgPathData()}\"/>"
        };
        // With preserveAspectRatio none the drawing stretches to its frame. The figure fills with
        // url(#gradient), whose two stops carry no colour in this markup.
        var document = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"" +
            view + "\" preserveAspectRatio=\"none\" overflow=\"visible\">" +
            "<defs><linearGradient id=\"gradient\"><stop id=\"stop1\" offset=\"0\"/>" +
            "<stop id=\"stop2\" offset=\"1\"/></linearGradient></defs>" + svg + "</svg>";
        return new JpresNativeFigure(type, document, parameters);
    }

    /// <summary>
    /// Alpha is scaled to 0..1, so 255 becomes 1. The R format keeps the value round-trippable.
    /// </summary>
    private static string Color(byte red, byte green, byte blue, byte alpha) =>
        FormattableString.Invariant($"rgba({red},{green},{blue},{alpha / 255.0:R})");
}
