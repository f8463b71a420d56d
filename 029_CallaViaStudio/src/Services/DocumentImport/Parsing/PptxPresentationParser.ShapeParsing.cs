/*
 * Turns one slide shape into an imported element and pulls background pictures out of slide,
 * layout and master parts. A shape with non-blank text becomes a Text element. Its JSON properties
 * may gain a background colour from the shape fill and extra inset for a home-plate outline.
 * Custom geometry, picture or gradient fills, and shapes flagged by the triangle or arrow checks
 * go to the vector path. Other shapes become Shape elements or are dropped. Each background method
 * uploads the image behind the first picture fill it finds and returns the upload result, or null.
 */
using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using SkiaSharp;
using XPresentation = DocumentFormat.OpenXml.Presentation;
using XDrawing = DocumentFormat.OpenXml.Drawing;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    private async Task<ImportedElement?> ParseShapeAsync(
        global::DocumentFormat.OpenXml.Presentation.Shape shape, long slideWidth, long slideHeight,
        global::DocumentFormat.OpenXml.Packaging.SlidePart slidePart, int zIndex, Guid organizationId, CancellationToken ct)
    {
        // 获取形状的变换信息（位置、大小、旋转）
        var xfrm = shape.Descendants<global::DocumentFormat.OpenXml.Drawing.Transform2D>().FirstOrDefault();

        // Explicit offset and extents are used only when both exist; otherwise bounds come from
        // the placeholder lookup, and a null result drops the shape.
        var bounds = xfrm?.Offset != null && xfrm.Extents != null
            ? NormalizeBounds(xfrm, slideWidth, slideHeight)
            : GetPlaceholderBounds(shape, slidePart, slideWidth, slideHeight);
        if (bounds == null) return null;

        // Text
        if (shape.TextBody != null && shape.TextBody.Descendants<global::DocumentFormat.OpenXml.Drawing.Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)))
        {
            // Both placeholder type and index stay null when the shape has no placeholder element.
            var ph = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Presentation.PlaceholderShape>();
            var placeholderType = ph?.Type?.Value;
            var placeholderIndex = ph?.Index?.Value;
            var textProps = ExtractTextPropertiesFromPresentationTextBody(shape.TextBody, slidePart, placeholderType, placeholderIndex);
            if (UsesTextBackground(shape))
            {
                var fill = shape.ShapeProperties == null ? null : ExtractFillColor(shape.ShapeProperties);
                if (fill is not null)
                    textProps["backgroundColor"] = fill;
            }
            var triangle = shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.PresetGeometry>();
            if (triangle?.Preset?.Value == DocumentFormat.OpenXml.Drawing.ShapeTypeValues.HomePlate)
            {
                // Width and height are scaled into design units. Height is also multiplied by the
                // slide's height-to-width ratio, so on a 12192000 by 6858000 slide a height of 0.5
                // becomes 0.5 × DesignWidth × 0.5625. The resulting arrow head width is then
                // halved.
                var arrowHeadWidth = PresetArrowHeadWidth(triangle, bounds.Width * ConverterConstants.DesignWidth, bounds.Height * ConverterConstants.DesignWidth * slideHeight / slideWidth) / 2.0;
                textProps["insetX"] = (double)textProps["insetX"] + arrowHeadWidth;
                // The text is shifted by a quarter of the arrow head width away from the point.
                // The shift is leftward normally and rightward when the shape is flipped
                // horizontally.
                textProps["insetOffsetX"] = (double)textProps["insetOffsetX"] +
                    (shape.ShapeProperties?.Transform2D?.HorizontalFlip?.Value == true ? arrowHeadWidth / 2 : -arrowHeadWidth / 2);
            }
            return new ImportedElement(ElementType.Text, bounds,
                JsonSerializer.Serialize(textProps),
                ZIndex: zIndex);
        }
        // Any one of these sends the shape to the vector path instead of a property-based Shape
        // element, even when it has a fill.
        if (shape.ShapeProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.CustomGeometry>() is not null ||
            shape.ShapeProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.BlipFill>() is not null ||
            shape.ShapeProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.GradientFill>() is not null ||
            RequiresTriangleImage(shape.ShapeProperties) || RequiresArrowImage(shape.ShapeProperties))
            return await CreateVectorShapeAsync(shape, slidePart, bounds, slideWidth, slideHeight, zIndex, organizationId, ct);

        // Shape
        var props = ExtractShapeProperties(shape);
        if (props is null) return null;
        var hasFill = props.ContainsKey("fill");
        var hasStroke = props.ContainsKey("stroke");
        var isLine = props.GetValueOrDefault("shape") as string == "line";
        var presetGeometry = shape.ShapeProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.PresetGeometry>();
        // 仅有边框线却没有任何几何图形的 Shape 没有元件可视化，直接丢弃。
        if (!(hasFill || isLine || hasStroke && presetGeometry is not null))
            return null;
        return new ImportedElement(ElementType.Shape, bounds,
            JsonSerializer.Serialize(props), ZIndex: zIndex);
    }

    private async Task<string?> DumpSlideBackgroundAsync(
        global::DocumentFormat.OpenXml.Packaging.SlidePart slidePart,
        global::DocumentFormat.OpenXml.Packaging.OpenXmlPart part, Guid organizationId, CancellationToken ct)
    {
        var background = slidePart.Slide?.CommonSlideData?.Background;
        if (background == null) return null;
        // Only the first picture fill under the background is used. A background without one
        // yields null, as does a missing embed id.
        var blip = background.Descendants<global::DocumentFormat.OpenXml.Drawing.BlipFill>().FirstOrDefault()?.Blip;
        // The embed relationship id is resolved against the passed part, not slidePart, so the
        // caller decides whose relationships hold the image.
        return blip?.Embed?.Value != null
            ? await UploadPartImage(part, blip.Embed.Value, organizationId, ct)
            : null;
    }

    private async Task<string?> DumpLayoutBackgroundAsync(
        global::DocumentFormat.OpenXml.Packaging.SlideLayoutPart layoutPart, Guid organizationId, CancellationToken ct)
    {
        var background = layoutPart.SlideLayout?.CommonSlideData?.Background;
        if (background == null) return null;
        // Same lookup as for the slide, but the id is resolved against the layout part itself.
        var blip = background.Descendants<global::DocumentFormat.OpenXml.Drawing.BlipFill>().FirstOrDefault()?.Blip;
        return blip?.Embed?.Value != null
            ? await UploadPartImage(layoutPart, blip.Embed.Value, organizationId, ct)
            : null;
    }

    private async Task<string?> DumpMasterBackgroundAsync(
        global::DocumentFormat.OpenXml.Packaging.SlideMasterPart masterPart, Guid organizationId, CancellationToken ct)
    {
        var background = masterPart.SlideMaster?.CommonSlideData?.Background;
        if (background == null) return null;
        // Same lookup again, with the id resolved against the master part.
        var blip = background.Descendants<global::DocumentFormat.OpenXml.Drawing.BlipFill>().FirstOrDefault()?.Blip;
        return blip?.Embed?.Value != null
            ? await UploadPartImage(masterPart, blip.Embed.Value, organizationId, ct)
            : null;
    }

    /// <summary>
    /// Unset is the first member, so a default AutoFitMode value is Unset rather than any explicit
    /// mode.
    /// </summary>
    enum AutoFitMode
    {
        Unset,
        Normal,
        Shape,
        None,
    }
}
