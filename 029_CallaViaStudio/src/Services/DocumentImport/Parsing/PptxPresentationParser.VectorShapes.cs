/*
 * Turns a slide shape's geometry, fill and outline into a standalone SVG, uploads it to storage
 * and returns it as an image element, and also stores poster images for media.
 * CreateVectorShapeAsync reads the shape properties and sizes a viewport from the shape's bounds
 * and its enclosing group scales. It builds paths from custom geometry or from a preset fallback.
 * It then either paints those paths directly or clips an embedded PNG/JPEG to them, uploads the
 * markup, and widens the bounds by the outline padding. CreateMediaPosterAsync picks a file
 * extension from the content type and uploads the stream unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using ADrawing = DocumentFormat.OpenXml.Drawing;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Converts native OOXML geometry to SVG and keeps bitmap fills clipped within that geometry. Returns
    /// <c>null</c> when the shape has neither drawable geometry nor a fill or outline.
    /// </summary>
    private async Task<ImportedElement?> CreateVectorShapeAsync(
        Shape shape, SlidePart slide, ElementBounds bounds, long slideWidth, long slideHeight,
        int zIndex, Guid organizationId, CancellationToken ct)
    {
        var properties = shape.ShapeProperties;
        var geometry = properties!.GetFirstChild<ADrawing.CustomGeometry>();
        var blipFill = properties.GetFirstChild<ADrawing.BlipFill>();
        var gradientFill = properties.GetFirstChild<ADrawing.GradientFill>();
        var presetGeometry = properties.GetFirstChild<ADrawing.PresetGeometry>();
        var triangle = presetGeometry?.Preset?.Value == ADrawing.ShapeTypeValues.Triangle;
        var rightTriangle = presetGeometry?.Preset?.Value == ADrawing.ShapeTypeValues.RightTriangle;
        var arrowImage = RequiresArrowImage(properties);
        var fill = ExtractFillColor(properties);
        var stroke = ExtractOutlineColor(properties);
        // Without custom geometry, a bitmap fill or a gradient, only triangle, right-triangle and
        // arrow presets are drawn, and only if they have a fill or an outline. For example, an
        // ellipse preset with just a solid fill returns null here.
        if (geometry == null && blipFill == null && gradientFill == null)
        {
            if (!(triangle || rightTriangle || arrowImage) || (fill == null && stroke == null)) return null;
        }

        // The scale is multiplied over every enclosing group as outer extent over child extent, so
        // nested groups compound. A group with any missing or zero extent contributes 1. For
        // example, Extents cx 2000 over ChildExtents cx 1000 doubles the X scale.
        var groupScaleX = 1d;
        var groupScaleY = 1d;
        foreach (var group in shape.Ancestors<GroupShape>())
        {
            var transform = group.GroupShapeProperties?.GetFirstChild<ADrawing.TransformGroup>();
            if (transform?.ChildExtents?.Cx?.Value > 0 && transform.ChildExtents.Cy?.Value > 0
                && transform.Extents?.Cx?.Value > 0 && transform.Extents.Cy?.Value > 0)
            {
                groupScaleX *= (double)transform.Extents.Cx.Value / transform.ChildExtents.Cx.Value;
                groupScaleY *= (double)transform.Extents.Cy.Value / transform.ChildExtents.Cy.Value;
            }
        }
        var viewportWidth = Math.Max(1d, bounds.Width * ConverterConstants.DesignWidth * groupScaleX);
        // This is the full slide's height in design pixels, derived from the aspect ratio. A
        // design width of 1000 on a 4:3 slide gives 750, and the shape's fractional height is then
        // scaled against it.
        var viewportHeight = ConverterConstants.DesignWidth * slideHeight / slideWidth;
        var renderedHeight = Math.Max(1d, bounds.Height * viewportHeight * groupScaleY);
        // Half the outline width in design pixels, since a centred stroke reaches that far past
        // the geometry. Triangles get four times as much, leaving room for their sharp corners.
        var outlineWidth = stroke == null
            ? 0d
            : ExtractOutlineWidth(properties) * _ptToDesignPx / 2d * (triangle || rightTriangle ? 4d : 1d);
        var padding = outlineWidth;
        XNamespace xmlns = "http://www.w3.org/2000/svg";
        // The viewBox starts at minus the padding, so geometry drawn from 0,0 keeps its
        // coordinates while any stroke spilling past the top or left edge stays visible. Width and
        // height grow by twice the padding.
        var svg = new XElement(xmlns + "svg",
            new XAttribute("width", Number(viewportWidth + padding * 2)),
            new XAttribute("height", Number(renderedHeight + padding * 2)),
            new XAttribute("viewBox", $"{Number(-padding)} {Number(-padding)} {Number(viewportWidth + padding * 2)} {Number(renderedHeight + padding * 2)}"));
        var paths = new List<XElement>();

        // The gradient goes into defs and the fill becomes a reference to its id. If
        // CreateGradient returns null, the solid fill is kept.
        if (gradientFill != null) { var gradient = CreateGradient(gradientFill, viewportWidth, renderedHeight); if (gradient != null) { svg.Add(new XElement(xmlns + "defs", gradient)); fill = "url(#pptxGradient)"; } }

        // Each custom path has its own coordinate space (w, h) that is scaled to the viewport. For
        // example, x 50 in a path of width 100 on a viewport 300 wide becomes 150.
        if (geometry?.GetFirstChild<ADrawing.PathList>()?.Elements<ADrawing.Path>() is { } customPaths)
            foreach (var xmlPath in customPaths)
            {
                var width = xmlPath.Width?.Value ?? 0; var height = xmlPath.Height?.Value ?? 0;
                // Zero or missing dimensions are rejected because they are used as divisors below.
                if (width <= 0 || height <= 0) throw new InvalidDataException("Custom shape path dimensions are missing.");
                var data = new StringBuilder();
                foreach (var command in xmlPath.ChildElements)
                {
                    // The size check runs before each command, so the text can pass 1 MiB by one
                    // command's output before this throws.
                    if (data.Length > 1048576) throw new InvalidDataException("Custom shape path is too complex.");
                    // Only these five commands are mapped. Any other, such as arcTo, throws and
                    // fails the whole shape.
                    var token = command.LocalName switch {
                        "moveTo" => "M",
                        "lnTo" => "L",
                        "cubicBezTo" => "C",
                        "quadBezTo" => "Q",
                        "close" => "Z",
                        _ => throw new InvalidDataException($"Unsupported custom shape command: {command.LocalName}")
                    };
                    data.Append(token);
                    // Every child point is appended as an x y pair. close has no points, so it
                    // emits a lone Z, while cubicBezTo emits six numbers.
                    foreach (var point in command.ChildElements)
                    {
                        var x = ReadCoordinate(point, "x");
                        var y = ReadCoordinate(point, "y");
                        data.Append(Number(x * viewportWidth / width)).Append(' ')
                            .Append(Number(y * renderedHeight / height)).Append(' ');
                    }
                }
                var element = new XElement(xmlns + "path", new XAttribute("d", data.ToString()));
                // Explicit "none" values make the default fill/stroke loop skip these attributes,
                // and stop the image branch from outlining stroke-less paths.
                if (xmlPath.Fill?.Value == ADrawing.PathFillModeValues.None) element.SetAttributeValue("fill", "none");
                if (xmlPath.Stroke?.Value == false) element.SetAttributeValue("stroke", "none");
                paths.Add(element);
            }
        
        // This fallback runs when there is no custom geometry or its path list is empty.
        if (paths.Count == 0)
        {
            if (arrowImage)
            {
                // A HomePlate preset becomes a pentagon whose point takes the head width. Other
                // arrows are drawn by RightArrowPath.
                var arrowHeadWidth = PresetArrowHeadWidth(presetGeometry, viewportWidth, renderedHeight);
                var tailWidth = viewportWidth - arrowHeadWidth;
                var data = presetGeometry?.Preset?.Value == ADrawing.ShapeTypeValues.HomePlate
                    ? $"M0 0 L{Number(tailWidth)} 0 L{Number(viewportWidth)} {Number(renderedHeight / 2)} L{Number(tailWidth)} {Number(renderedHeight)} L0 {Number(renderedHeight)} Z"
                    : RightArrowPath(presetGeometry, viewportWidth, renderedHeight, tailWidth);
                paths.Add(new XElement(xmlns + "path", new XAttribute("d", data)));
            }
            else if (triangle || rightTriangle)
            {
                // A right triangle puts its apex at the left edge. An isosceles triangle places it
                // at a fraction of the width; for example, 0.5 on a width of 200 gives x 100.
                var apexX = rightTriangle ? 0 : ExtractTriangleApex(presetGeometry);
                paths.Add(new XElement(xmlns + "path",
                    new XAttribute("stroke-miterlimit", Number(4)),
                    new XAttribute("d", $"M0 {Number(renderedHeight)} L{Number(viewportWidth * apexX)} 0 L{Number(viewportWidth)} {Number(renderedHeight)} Z")));
            }
            else if (presetGeometry?.Preset?.Value == ADrawing.ShapeTypeValues.Ellipse)
                paths.Add(new XElement(xmlns + "ellipse", new XAttribute("cx", Number(viewportWidth / 2)), new XAttribute("cy", Number(renderedHeight / 2)), new XAttribute("rx", Number(viewportWidth / 2)), new XAttribute("ry", Number(renderedHeight / 2))));
            else
            {
                // Any other preset falls back to a rectangle. A rounded rectangle's radius is a
                // fraction of its shorter side.
                var rectangle = new XElement(xmlns + "rect", new XAttribute("width", Number(viewportWidth)), new XAttribute("height", Number(renderedHeight)));
                if (presetGeometry?.Preset?.Value == ADrawing.ShapeTypeValues.RoundRectangle)
                    rectangle.SetAttributeValue("rx", Number(ExtractRoundRectRadius(presetGeometry) * Math.Min(viewportWidth, renderedHeight)));
                paths.Add(rectangle);
            }
        }

        // Without a bitmap, paths are painted directly. stroke-width is set on every path, even
        // those whose stroke is "none".
        var embed = blipFill?.Blip?.Embed?.Value;
        if (embed == null)
        {
            foreach (var path in paths)
            {
                if (path.Attribute("fill") == null) path.SetAttributeValue("fill", fill ?? "none");
                if (path.Attribute("stroke") == null) path.SetAttributeValue("stroke", stroke ?? "none");
                path.SetAttributeValue("stroke-width", Number(ExtractOutlineWidth(properties) * _ptToDesignPx));
                svg.Add(path);
            }
        }
        else
        {
            // The relationship id is resolved against the part that owns the shape: its slide
            // master, then its layout, otherwise the slide.
            var imageOwner = shape.Ancestors<SlideMaster>().FirstOrDefault()?.SlideMasterPart
                ?? (OpenXmlPart?)shape.Ancestors<SlideLayout>().FirstOrDefault()?.SlideLayoutPart
                ?? slide;
            if (imageOwner.GetPartById(embed) is not ImagePart imagePart)
                throw new InvalidDataException("Invalid shape image relationship.");
            if (imagePart.ContentType is not ("image/png" or "image/jpeg"))
                throw new InvalidDataException($"Unsupported shape image type: {imagePart.ContentType}");
            using var source = imagePart.GetStream();
            using var clipped = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            // The image is copied in 80 KiB chunks. The 32 MiB limit is checked before each write,
            // so an oversized image throws before it is fully buffered.
            while ((read = await source.ReadAsync(buffer, ct)) != 0)
            {
                if (clipped.Length + read > 33554432L) throw new InvalidDataException("Shape image exceeds size limit.");
                await clipped.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            // The clipPath gets copies of the paths, because the originals may be appended again
            // below as outlines.
            var clip = new XElement(xmlns + "defs", new XElement(xmlns + "clipPath",
                new XAttribute("id", "shape"),
                paths.Select(p => new XElement(p))));
            var imageRectangle = blipFill!.GetFirstChild<ADrawing.Stretch>()?.GetFirstChild<ADrawing.FillRectangle>();
            // fillRect insets are in thousandths of a percent, where 100000 is the full size. A
            // left inset of 10000 becomes 0.1, moving the image 10% right and narrowing it by the
            // same amount.
            var imageLeft = (imageRectangle?.Left?.Value ?? 0) / 100000d;
            var imageTop = (imageRectangle?.Top?.Value ?? 0) / 100000d;
            var imageRight = (imageRectangle?.Right?.Value ?? 0) / 100000d;
            var imageBottom = (imageRectangle?.Bottom?.Value ?? 0) / 100000d;
            // Without an alpha modulation the image is opaque (100000). The value is clamped to
            // 0–1 when written.
            var alpha = (blipFill.Blip!.GetFirstChild<ADrawing.AlphaModulationFixed>()?.Amount?.Value ?? 100000) / 100000d;
            var image = new XElement(xmlns + "image",
                new XAttribute("x", Number(imageLeft * viewportWidth)),
                new XAttribute("y", Number(imageTop * renderedHeight)),
                new XAttribute("width", Number((1d - imageLeft - imageRight) * viewportWidth)),
                new XAttribute("height", Number((1d - imageTop - imageBottom) * renderedHeight)),
                new XAttribute("preserveAspectRatio", "none"),
                new XAttribute("clip-path", "url(#shape)"),
                new XAttribute("opacity", Number(Math.Clamp(alpha, 0, 1))),
                new XAttribute(XName.Get("href", "http://www.w3.org/1999/xlink"),
                    $"data:{imagePart.ContentType};base64,{Convert.ToBase64String(clipped.ToArray())}"));
            svg.Add(clip, image);
            // The outline is drawn over the image using the original paths with no fill. Paths
            // marked stroke "none" are skipped.
            if (stroke != null)
                foreach (var path in paths)
                    if ((string?)path.Attribute("stroke") != "none")
                    {
                        path.SetAttributeValue("fill", "none");
                        path.SetAttributeValue("stroke", stroke);
                        path.SetAttributeValue("stroke-width", Number(ExtractOutlineWidth(properties) * _ptToDesignPx));
                        svg.Add(path);
                    }
        }

        // Each upload gets a fresh key under the organization's prefix, so repeated imports never
        // overwrite each other.
        var key = $"import/{organizationId}/{Guid.NewGuid():N}.svg";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(svg.ToString(SaveOptions.DisableFormatting)));
        await _storage.UploadObjectAsync(key, stream, "image/svg+xml", ct);
        // The padding is converted back to slide fractions by dividing by the same factors that
        // built the viewport, so the SVG's margin falls outside the original box. For example,
        // padding 2 with a design width times group scale of 1000 moves X left by 0.002.
        var outputBounds = bounds with {
            X = bounds.X - padding / (ConverterConstants.DesignWidth * groupScaleX),
            Y = bounds.Y - padding / (viewportHeight * groupScaleY),
            Width = bounds.Width + 2 * padding / (ConverterConstants.DesignWidth * groupScaleX),
            Height = bounds.Height + 2 * padding / (viewportHeight * groupScaleY)
        };
        return new ImportedElement(
            ElementType.Image,
            outputBounds,
            System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["storageKey"] = key,
                ["stretch"] = "fill",
                ["flipX"] = shape.ShapeProperties!.Transform2D?.HorizontalFlip?.Value ?? false,
                ["flipY"] = shape.ShapeProperties!.Transform2D?.VerticalFlip?.Value ?? false
            }),
            zIndex);
    }

    /// <summary>
    /// The stream is uploaded unchanged and the bounds are returned as given. PNG and JPEG keep
    /// their own extensions, other image types are stored as .svg, and non-image types return null.
    /// </summary>
    private async Task<(string Key, ElementBounds Bounds)?> CreateMediaPosterAsync(
        Picture picture, string contentType, ElementBounds bounds, long slideWidth,
        long slideHeight, Stream source, Guid organizationId, CancellationToken ct)
    {
        var extension = contentType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            _ when contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => ".svg",
            _ => null
        };
        if (extension == null)
            return null;
        var key = $"import/{organizationId}/{Guid.NewGuid():N}{extension}";
        await _storage.UploadObjectAsync(key, source, contentType, ct);
        return (key, bounds);
    }
}
