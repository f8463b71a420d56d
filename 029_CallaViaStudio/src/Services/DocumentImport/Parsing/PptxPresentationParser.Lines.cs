/*
 * Turns PPTX table cell borders and decorated connectors into imported elements and declares the
 * parser's public entry point. Cell borders need no storage and return a completed task. Each
 * border becomes a zero-thickness line shape laid over one edge of the cell. A decorated connector
 * is written out as an SVG document, uploaded through `_storage` and returned as an image element.
 * That element's bounds are widened by the same padding the SVG adds around the line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using ConnectionShape = DocumentFormat.OpenXml.Presentation.ConnectionShape;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>The parse entry point the import services call.</summary>
public interface IPptxPresentationParser
{
    Task<List<ImportedSlide>> ParseAsync(Stream stream, Guid organizationId, CancellationToken ct,
        IProgress<(int current, int total)>? progress = null, int maxSlides = int.MaxValue, int firstSlide = 1);
}

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Each solid cell border (left, right, top, bottom) becomes a line shape along that edge of
    /// the cell, with its own colour and width (EMU turned into points).
    /// </summary>
    private Task<List<ImportedElement>> CreateTableCellBorders(OpenXmlElement cellProperties, ElementBounds cell,
        long slideWidth, long slideHeight, Guid organizationId, int zIndex, CancellationToken ct)
    {
        // Cancellation is checked once before the loop. Nothing below awaits, so the result is
        // wrapped with Task.FromResult.
        ct.ThrowIfCancellationRequested();
        var elements = new List<ImportedElement>();
        // Only the four edge children count, taken in document order, which fixes the order of
        // their z indexes below.
        foreach (var line in cellProperties.ChildElements.Where(child => child.LocalName is "lnL" or "lnR" or "lnT" or "lnB"))
        {
            // An explicit noFill removes that side. A side whose solid fill yields no colour is
            // dropped as well.
            if (line.GetFirstChild<NoFill>() is not null) continue;
            var color = ExtractColorFromFill(line.GetFirstChild<SolidFill>());
            if (color is null) continue;
            var widthEmu = line.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "w").Value;
            // The w attribute is in EMU and is divided by EmuPerPoint to get points. A missing or
            // unparsable width falls back to 1 point.
            var width = double.TryParse(widthEmu, NumberStyles.Integer, CultureInfo.InvariantCulture, out var emu) ? emu / EmuPerPoint : 1d;
            // The line lies on the cell edge with zero width or height. Right and bottom are
            // offset by the cell's width or height. The filter above leaves only lnB for the
            // default branch.
            var bounds = line.LocalName switch
            {
                "lnL" => new ElementBounds(cell.X, cell.Y, 0, cell.Height),
                "lnR" => new ElementBounds(cell.X + cell.Width, cell.Y, 0, cell.Height),
                "lnT" => new ElementBounds(cell.X, cell.Y, cell.Width, 0),
                _ => new ElementBounds(cell.X, cell.Y + cell.Height, cell.Width, 0),
            };
            var properties = new Dictionary<string, object>
            {
                ["shape"] = "line",
                ["stroke"] = color,
                ["strokeWidth"] = width,
                ["startArrow"] = false,
                ["endArrow"] = false,
                ["flipX"] = false,
                ["flipY"] = false,
            };
            // Each kept border takes the next layer: the first at zIndex, the second at zIndex +
            // 1. Skipped sides use no slot.
            elements.Add(new ImportedElement(ElementType.Shape, bounds, JsonSerializer.Serialize(properties), zIndex + elements.Count));
        }
        return Task.FromResult(elements);
    }

    /// <summary>
    /// A connector the line shape can't draw (dashes, oval or diamond ends) is drawn as SVG: the
    /// line across its box (mirrored by the flips), dashed by the pattern, with marker ends, and
    /// imported as an image grown by the stroke so no edge is clipped.
    /// </summary>
    private async Task<ImportedElement?> ImportDecoratedConnector(ConnectionShape connShape, ElementBounds bounds,
        Outline outline, string strokeColor, double strokeWidth, double[]? dash, long slideWidth, long slideHeight,
        Guid organizationId, int zIndex, CancellationToken ct)
    {
        // The stroke is converted to design pixels and kept at least 0.5, so a zero width still
        // draws.
        var stroke = Math.Max(strokeWidth * _ptToDesignPx, 0.5);
        var width = Math.Max(0, bounds.Width * ConverterConstants.DesignWidth);
        // The bounds are fractions of the slide, and both axes are scaled by the design width.
        // Height is corrected by the slide's aspect ratio: a bounds height of 0.5 on a 16:9 slide
        // gives 0.5 × DesignWidth × 9 / 16. Negative sizes clamp to 0.
        var height = Math.Max(0, bounds.Height * ConverterConstants.DesignWidth * slideHeight / slideWidth);
        var transform = connShape.ShapeProperties?.Transform2D;
        var flipX = transform?.HorizontalFlip?.Value ?? false;
        var flipY = transform?.VerticalFlip?.Value ?? false;
        // The flips swap the endpoints, which also sets the line's direction and so which end gets
        // the start or end marker. With both flips set, the line runs from bottom-right to
        // top-left.
        var (x1, y1, x2, y2) = (flipX ? width : 0, flipY ? height : 0, flipX ? 0 : width, flipY ? 0 : height);
        // Markers are 3 stroke widths wide and centred on the endpoint, so they reach 1.5 strokes
        // past it. A padding of 3 strokes on every side keeps them inside the picture.
        var margin = stroke * 3;
        var ns = (XNamespace)"http://www.w3.org/2000/svg";
        var defs = new XElement(ns + "defs");
        var line = new XElement(ns + "line",
            new XAttribute("x1", Number(x1 + margin)), new XAttribute("y1", Number(y1 + margin)),
            new XAttribute("x2", Number(x2 + margin)), new XAttribute("y2", Number(y2 + margin)),
            new XAttribute("stroke", strokeColor), new XAttribute("stroke-width", Number(stroke)),
            new XAttribute("stroke-opacity", Number(ExtractAlphaFraction(outline.GetFirstChild<SolidFill>()))));
        if (dash is not null)
            line.SetAttributeValue("stroke-dasharray", string.Join(" ", dash.Select(value => Number(value * stroke))));
        foreach (var (end, attribute) in new[] { ("headEnd", "marker-start"), ("tailEnd", "marker-end") })
        {
            var type = outline.ChildElements.FirstOrDefault(child => child.LocalName == end)?
                .GetAttributes().FirstOrDefault(a => a.LocalName == "type").Value;
            // Triangle, arrow and stealth ends all draw the same triangle. Any other type, or no
            // end element, gets no marker.
            XElement? shape = type switch
            {
                "oval" => new XElement(ns + "circle", new XAttribute("cx", "5"), new XAttribute("cy", "5"), new XAttribute("r", "5")),
                "diamond" => new XElement(ns + "path", new XAttribute("d", "M5 0 L10 5 L5 10 L0 5 Z")),
                "triangle" or "arrow" or "stealth" => new XElement(ns + "path", new XAttribute("d", "M0 0 L10 5 L0 10 Z")),
                _ => null,
            };
            if (shape is null) continue;
            // Markers are filled with the line colour so each end matches the stroke.
            shape.SetAttributeValue("fill", strokeColor);
            // headEndMarker and tailEndMarker stay distinct, so the two ends never share a
            // definition in the one SVG.
            var id = end + "Marker";
            defs.Add(new XElement(ns + "marker", new XAttribute("id", id), new XAttribute("viewBox", "0 0 10 10"),
                new XAttribute("refX", "5"), new XAttribute("refY", "5"), new XAttribute("markerWidth", "3"),
                new XAttribute("markerHeight", "3"), new XAttribute("orient", "auto-start-reverse"), shape));
            line.SetAttributeValue(attribute, $"url(#{id})");
        }
        // The canvas is the box plus the padding on both sides. The viewBox has the same size, so
        // one user unit is one pixel.
        var svg = new XElement(ns + "svg",
            new XAttribute("width", Number(width + 2 * margin)), new XAttribute("height", Number(height + 2 * margin)),
            new XAttribute("viewBox", FormattableString.Invariant($"0 0 {Number(width + 2 * margin)} {Number(height + 2 * margin)}")),
            defs, line);
        // A fresh GUID under the organization's prefix makes every upload a new object.
        var key = $"import/{organizationId}/{Guid.NewGuid():N}.svg";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(svg.ToString(SaveOptions.DisableFormatting)));
        await _storage.UploadObjectAsync(key, stream, "image/svg+xml", ct);
        // The padding is converted back from design pixels into points before the drawing bounds
        // are widened, matching the space the SVG adds.
        return new ImportedElement(ElementType.Image,
            ExpandDrawingBounds(bounds, margin / _ptToDesignPx, slideWidth, slideHeight),
            JsonSerializer.Serialize(new Dictionary<string, object?> { ["storageKey"] = key, ["stretch"] = "fill" }),
            zIndex)
        {
            // The image keeps the connector's source shape id.
            SourceShapeId = GetSourceShapeId(connShape)
        };
    }
}
