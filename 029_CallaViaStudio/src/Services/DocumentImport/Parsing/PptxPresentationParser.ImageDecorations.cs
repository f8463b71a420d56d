/*
 * Turns a picture whose preset is a hexagon, ellipse or rounded rectangle, or a rectangle with
 * negative crop or an outline, into an SVG. The SVG clips the embedded PNG or JPEG to the shape
 * and can add a stroke. The SVG is uploaded to storage, and the method returns its object key and
 * bounds widened by the stroke. Connector shapes become "line" shape elements whose stroke and
 * arrow flags are serialized to JSON. Dashed connectors, and connectors with oval or diamond ends,
 * go to ImportDecoratedConnector instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using SkiaSharp;
using CallaVia.Studio.Engine.Rendering;
using ConnectionShape = DocumentFormat.OpenXml.Presentation.ConnectionShape;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    internal async Task<(string ObjectKey, ElementBounds Bounds)?> ExportDecoratedPictureAsync(
        Picture picture, string contentType, ElementBounds bounds, long slideHeight, long slideWidth, Stream source, Guid organizationId, CancellationToken ct)
    {
        PresetGeometry? geometry = picture.ShapeProperties?.GetFirstChild<PresetGeometry>();
        ShapeTypeValues? preset = geometry?.Preset?.Value;
        SourceRectangle? crop = picture.BlipFill?.SourceRectangle;
        // A negative crop value extends the picture beyond its frame, which the SVG can show as
        // empty space around the image.
        bool hasNegativeCrop = (crop?.Left?.Value ?? 0) < 0 || (crop?.Top?.Value ?? 0) < 0 || (crop?.Right?.Value ?? 0) < 0 || (crop?.Bottom?.Value ?? 0) < 0;
        Outline? outline = picture.ShapeProperties?.GetFirstChild<Outline>();
        string? strokeColor = ExtractOutlineColor(picture.ShapeProperties);
        // Without an outline colour the width is treated as zero, so an uncoloured outline never
        // counts as decoration.
        var outlineWidth = strokeColor is null ? 0d : ExtractOutlineWidth(picture.ShapeProperties) * _ptToDesignPx;
        bool isRectangle = preset is null || preset == ShapeTypeValues.Rectangle;
        // Returns null for other image types, for unsupported presets, and for a plain rectangle
        // that has neither an outgoing crop nor a stroke to draw.
        if (contentType is not ("image/png" or "image/jpeg")
            || !isRectangle && preset != ShapeTypeValues.Hexagon && preset != ShapeTypeValues.Ellipse && preset != ShapeTypeValues.RoundRectangle
            || isRectangle && !hasNegativeCrop && outlineWidth <= 0)
            return null;
        var width = Math.Max(1d, bounds.Width * ConverterConstants.DesignWidth);
        // Both axes are measured in design-width pixels, so the height is scaled by the slide's
        // aspect ratio. Each size has a floor of 1.
        var height = Math.Max(1d, bounds.Height * ConverterConstants.DesignWidth * slideHeight / slideWidth);
        var ns = (XNamespace)"http://www.w3.org/2000/svg";
        XElement clip;
        if (preset == ShapeTypeValues.Hexagon)
        {
            // The inset is the adj fraction of the shorter side, clamped to half the width. For
            // example, 200×100 with the default 25000 gives an inset of 25.
            var inset = Math.Clamp(Math.Min(width, height) * ReadPictureAdjustment(geometry, "adj", 25000d) / 100000, 0, width / 2);
            // With the default vf of 115470, the rise is height/2 × 1.1547 × sin 60°, which is
            // about height/2, so the vertices reach the top and bottom edges.
            var rise = height / 2 * ReadPictureAdjustment(geometry, "vf", 115470d) / 100000 * Math.Sin(Math.PI / 3);
            clip = new XElement(ns + "polygon", new XAttribute("points", FormattableString.Invariant($"0,{Number(height / 2)} {Number(inset)},{Number(height / 2 - rise)} {Number(width - inset)},{Number(height / 2 - rise)} {Number(width)},{Number(height / 2)} {Number(width - inset)},{Number(height / 2 + rise)} {Number(inset)},{Number(height / 2 + rise)}")));
        }
        else
        {
            clip = preset == ShapeTypeValues.Ellipse
                ? new XElement(ns + "ellipse", new XAttribute("cx", Number(width / 2)), new XAttribute("cy", Number(height / 2)), new XAttribute("rx", Number(width / 2)), new XAttribute("ry", Number(height / 2)))
                : new XElement(ns + "rect", new XAttribute("width", Number(width)), new XAttribute("height", Number(height)), new XAttribute("rx", Number(isRectangle ? 0 : ExtractRoundRectRadius(geometry) * Math.Min(width, height))));
        }
        // Crop values are in 1/100000 of the image size, so 10000 means 10%.
        double offsetX = (crop?.Left?.Value ?? 0) / 100_000d, offsetY = (crop?.Top?.Value ?? 0) / 100_000d, rightCrop = (crop?.Right?.Value ?? 0) / 100_000d, bottomCrop = (crop?.Bottom?.Value ?? 0) / 100_000d;
        // Rejecting crops that sum to 1 or more keeps the divisors below positive.
        if (offsetX + rightCrop >= 1 || offsetY + bottomCrop >= 1)
            throw new InvalidDataException("Picture crop has no visible area.");
        // The full image is stretched so that its uncropped part fills the frame. With width 80
        // and 10% left and right crops, clipWidth is 100 and the image sits at x = -10.
        var clipWidth = width / (1 - offsetX - rightCrop);
        var clipHeight = height / (1 - offsetY - bottomCrop);
        var outlineExtent = outlineWidth / 2;
        // The viewBox starts at minus half the stroke width, so a stroke centred on the clip edge
        // is not cut off. The href holds only the data-URI prefix here, so the size budget can be
        // measured before the base64 payload is added.
        var svg = new XElement(ns + "svg", new XAttribute("width", Number(width + outlineWidth)), new XAttribute("height", Number(height + outlineWidth)), new XAttribute("viewBox", FormattableString.Invariant($"{Number(-outlineExtent)} {Number(-outlineExtent)} {Number(width + outlineWidth)} {Number(height + outlineWidth)}")), new XElement(ns + "defs", new XElement(ns + "clipPath", new XAttribute("id", "pictureClip"), clip)), new XElement(ns + "image", new XAttribute("x", Number(-offsetX * clipWidth)), new XAttribute("y", Number(-offsetY * clipHeight)), new XAttribute("width", Number(clipWidth)), new XAttribute("height", Number(clipHeight)), new XAttribute("opacity", Number(Math.Clamp((picture.BlipFill?.Blip?.GetFirstChild<AlphaModulationFixed>()?.Amount?.Value ?? 100_000) / 100_000d, 0, 1))), new XAttribute("preserveAspectRatio", "none"), new XAttribute("clip-path", "url(#pictureClip)"), new XAttribute(XName.Get("href", "http://www.w3.org/1999/xlink"), $"data:{contentType};base64,")));
        if (outlineWidth > 0)
        {
            // Copies the clip element so the stroke traces the same shape, while the original
            // stays inside clipPath.
            var stroke = new XElement(clip);
            stroke.SetAttributeValue("fill", "none");
            stroke.SetAttributeValue("stroke", strokeColor!);
            stroke.SetAttributeValue("stroke-width", Number(outlineWidth));
            stroke.SetAttributeValue("stroke-opacity", Number(ExtractAlphaFraction(outline?.GetFirstChild<SolidFill>())));
            var dash = ReadLineDashPattern(outline);
            if (dash is not null)
                stroke.SetAttributeValue("stroke-dasharray", string.Join(" ", dash.Select(value => Number(value * outlineWidth))));
            svg.Add(stroke);
        }
        // The characters left in the budget after the SVG skeleton, times 3/4, give the most raw
        // bytes whose base64 form still fits. The result is floored at zero.
        var embeddedLimit = Math.Max(0, (16_776_192 - svg.ToString(SaveOptions.DisableFormatting).Length) / 4 * 3);
        SvgImageDocument.ValidateDimensions((float)(width + outlineWidth), (float)(height + outlineWidth));
        using var image = new MemoryStream();
        var bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            int count;
            // Reads in 64 KB chunks from a pooled buffer. It stops with an exception as soon as
            // the total would exceed the budget, before the whole stream is buffered. The finally
            // block returns the buffer even on an exception or cancellation.
            while ((count = await source.ReadAsync(bytes.AsMemory(0, 65536), ct)) != 0)
            {
                if (image.Length + count > embeddedLimit)
                    throw new InvalidDataException("Picture decoration exceeds the SVG document size limit.");
                image.Write(bytes, 0, count);
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(bytes); }
        // GetBuffer can be longer than the data written, so only encodedLength bytes are used
        // after this point.
        var encoded = image.GetBuffer();
        var encodedLength = checked((int)image.Length);
        using var measurement = new MemoryStream(encoded, 0, encodedLength, writable: false);
        // SkiaSharp reads the image header to get its pixel dimensions. A null codec means the
        // bytes are not a decodable image.
        using var codec = SKCodec.Create(measurement) ?? throw new InvalidDataException("Picture cannot be decoded.");
        SvgImageDocument.ValidateDimensions(codec.Info.Width, codec.Info.Height);
        // Appends the base64 payload after the data-URI prefix written earlier.
        svg.Element(ns + "image")!.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink"))!.Value += Convert.ToBase64String(encoded, 0, encodedLength);
        var objectKey = $"import/{organizationId}/{Guid.NewGuid():N}.svg";
        using var svgStream = new MemoryStream(Encoding.UTF8.GetBytes(svg.ToString(SaveOptions.DisableFormatting)));
        await _storage.UploadObjectAsync(objectKey, svgStream, "image/svg+xml", ct);
        // The stroke's half-width is converted back to points and added around the original
        // bounds.
        return (objectKey, ExpandDrawingBounds(bounds, outlineExtent / _ptToDesignPx, slideWidth, slideHeight));
    }
    internal async Task<ImportedElement?> ImportConnectorAsync(ConnectionShape connShape,
        long slideWidth, long slideHeight, Guid organizationId, int zIndex, CancellationToken ct)
    {
        var xfrm = connShape.Descendants<Transform2D>().FirstOrDefault();
        // A connector without an offset or extents cannot be placed, so it is skipped.
        if (xfrm?.Offset is null || xfrm.Extents is null)
            return null;

        var bounds = NormalizeBounds(xfrm, slideWidth, slideHeight);
        var shapeProps = connShape.ShapeProperties;
        // A connector with no outline colour is drawn black.
        var strokeColor = ExtractOutlineColor(shapeProps) ?? "#000000";
        var strokeWidth = ExtractOutlineWidth(shapeProps);
        var outline = shapeProps?.GetFirstChild<Outline>();
        var dash = outline is null ? null : ReadLineDashPattern(outline);
        // Dashed lines, and lines with an oval or diamond head or tail, cannot be expressed by the
        // simple line element, so they take the decorated path.
        if (outline is not null && (dash is not null || outline.ChildElements.Any(child => child.LocalName is "headEnd" or "tailEnd" && child.GetAttributes().Any(attribute => attribute.LocalName == "type" && attribute.Value is "oval" or "diamond"))))
            return await ImportDecoratedConnector(connShape, bounds, outline, strokeColor, strokeWidth, dash, slideWidth, slideHeight, organizationId, zIndex, ct);
        // An arrow is set only when a head or tail type is present and is not None.
        var startArrow = outline?.GetFirstChild<HeadEnd>()?.Type?.Value is { } headType && headType != LineEndValues.None;
        var endArrow = outline?.GetFirstChild<TailEnd>()?.Type?.Value is { } tailType && tailType != LineEndValues.None;

        var d = new Dictionary<string, object>
        {
            ["shape"] = "line",
            ["stroke"] = strokeColor,
            ["strokeWidth"] = strokeWidth,
            ["startArrow"] = startArrow,
            ["endArrow"] = endArrow,
            ["flipX"] = xfrm.HorizontalFlip?.Value ?? false,
            ["flipY"] = xfrm.VerticalFlip?.Value ?? false,
        };

        // The properties dictionary is serialized to JSON as the element's data. The source shape
        // id is kept on the element.
        return new ImportedElement(ElementType.Shape, bounds, JsonSerializer.Serialize(d), zIndex)
        {
            SourceShapeId = GetSourceShapeId(connShape)
        };
    }
}
