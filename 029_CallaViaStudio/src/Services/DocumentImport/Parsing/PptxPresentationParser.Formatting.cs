/*
 * Part of the presentation parser: it turns DrawingML formatting into plain values the importer
 * can use, covering bullets, paragraph layout, padded drawing bounds, picture adjustments,
 * table-style cell properties, line dash patterns and animation node checks. Paragraph and bullet
 * lookups search the paragraph's own properties first, then the shape's list style level, then the
 * layout's list style level. Table cells are resolved by layering the table style parts that apply
 * to the cell and then letting the cell's own properties override them. The instance methods share
 * the parser's point-to-design-pixel scale, its center-pivot setting and its logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
namespace CallaVia.Studio.Services.DocumentImport.Parsing;
public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Returns the bullet typeface and bullet size, taking the first matching element found across
    /// the three property sources in priority order; the incoming size is returned unchanged when
    /// no usable size element exists.
    /// </summary>
    private static (string? Typeface, double? Size) ExtractBulletStyle(A.Paragraph paragraph, A.ListStyle? local, A.ListStyle? layout, double? size)
    {
        // A paragraph with no level attribute is treated as level 0, so the list style lookups use
        // their first level.
        var level = paragraph.ParagraphProperties?.Level?.Value ?? 0;
        var properties = (new OpenXmlCompositeElement?[]
        {
            paragraph.ParagraphProperties, LevelParagraphProperties(local, level), LevelParagraphProperties(layout, level)
        }).Where(property => property is not null).Select(property => property!)
            .SelectMany(property => AbsoluteChildElements(property, null)).ToArray();
        // If there is no buFont element, or it has no typeface attribute, the whole chain yields
        // null.
        var bullet = properties.FirstOrDefault(property => property.LocalName == "buFont")?.GetAttributes()
            .FirstOrDefault(attribute => attribute.LocalName == "typeface").Value;
        // Only the first size element found counts, so a paragraph-level buSzPct hides a
        // layout-level buSzPts.
        var sizeElement = properties.FirstOrDefault(property => property.LocalName is "buSzPts" or "buSzPct" or "buSzTx");
        // buSzTx carries no val attribute, so it fails the parse and keeps the text size. buSzPts
        // is in hundredths of a point (1800 → 18). Otherwise val is in thousandths of a percent,
        // so size 20 with 75000 gives 15; a null size stays null.
        if (double.TryParse(sizeElement?.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "val").Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var bulletSize))
            size = sizeElement?.LocalName == "buSzPts"
                ? bulletSize / 100
                : size * bulletSize / 100000;
        return (bullet, size);
    }

    /// <summary>
    /// Builds the layout record for one paragraph span, with start and length as offsets into the
    /// shape's text and distances converted from EMU to design pixels.
    /// </summary>
    private Dictionary<string, object> ExtractParagraphLayout(A.Paragraph paragraph, A.ListStyle? local, A.ListStyle? layout,
        int start, int length, double? size, string? bullet)
    {
        var level = paragraph.ParagraphProperties?.Level?.Value ?? 0;
        // Null entries are kept here; the lookup helpers receive the array in priority order.
        var properties = new OpenXmlCompositeElement?[]
        { paragraph.ParagraphProperties, LevelParagraphProperties(local, level), LevelParagraphProperties(layout, level) };
        var spacing = GetChild(properties, "lnSpc");
        // Alignment maps l, ctr, r and just to 0 to 3, and anything else, including missing, to
        // -1. lineMultiplier defaults to 100000, so 1.0, and 150000 gives 1.5. lineHeight is in
        // hundredths of a point and 0 when absent. An empty paragraph takes its font size from the
        // end-of-paragraph run properties (2400 → 24pt), then falls back to size or 0.
        var values = new Dictionary<string, object>
        {
            ["start"] = start, ["length"] = length,
            ["alignment"] = GetValue(properties, "algn") is "l" ? 0 : GetValue(properties, "algn") is "ctr" ? 1 :
                GetValue(properties, "algn") is "r" ? 2 : GetValue(properties, "algn") is "just" ? 3 : -1,
            ["leftMargin"] = ReadDistance(properties, "marL") / EmuPerPoint * _ptToDesignPx,
            ["rightMargin"] = ReadDistance(properties, "marR") / EmuPerPoint * _ptToDesignPx,
            ["indent"] = ReadDistance(properties, "indent") / EmuPerPoint * _ptToDesignPx,
            ["spaceBefore"] = ReadSpacing(properties, "spcBef", 0),
            ["spaceAfter"] = ReadSpacing(properties, "spcAft", 0),
            ["lineMultiplier"] = (spacing?.GetFirstChild<A.SpacingPercent>()?.Val?.Value ?? 100000) / 100000d,
            ["lineHeight"] = (spacing?.GetFirstChild<A.SpacingPoints>()?.Val?.Value ?? 0) / 100d * _ptToDesignPx,
            ["fontSize"] = ((length != 0 ? size ?? 0 : paragraph.GetFirstChild<A.EndParagraphRunProperties>()?.FontSize?.Value is { } fontSize ? fontSize / 100d : size ?? 0)) * _ptToDesignPx,
            ["bullet"] = bullet ?? string.Empty
        };
        return values;
    }
    /// <summary>
    /// Grows normalized bounds by a padding given in points; X, Y, width and height are fractions
    /// of the slide size in EMU.
    /// </summary>
    private ElementBounds ExpandDrawingBounds(ElementBounds bounds, double paddingPoints, long slideWidth, long slideHeight)
    {
        var padding = paddingPoints * EmuPerPoint;
        // With center pivot preserved, the offset is computed as if unrotated while the rotation
        // value itself is still carried through.
        var rotation = _preserveCenterPivot ? 0 : bounds.Rotation * System.Math.PI / 180;
        // At 0 degrees horizontal is -padding and vertical is +padding, so the box moves up and
        // left by one padding and grows by two paddings on each axis; other angles rotate that
        // corner offset.
        var horizontal = padding * (Math.Sin(rotation) - Math.Cos(rotation));
        var vertical = padding * (Math.Sin(rotation) + Math.Cos(rotation));
        return new(bounds.X + horizontal / slideWidth, bounds.Y - vertical / slideHeight,
            bounds.Width + 2 * padding / slideWidth, bounds.Height + 2 * padding / slideHeight, bounds.Rotation);
    }
    /// <summary>
    /// Reads a named adjust guide such as "adj" from the preset geometry. A missing guide returns
    /// the fallback, but a present guide that is not "val N" with a finite N throws.
    /// </summary>
    private static double ReadPictureAdjustment(A.PresetGeometry preset, string name, double fallback)
    {
        var value = preset.AdjustValueList?.Elements<A.ShapeGuide>().FirstOrDefault(guide => guide.Name?.Value == name)
            ?.Formula?.Value;
        if (value is null) return fallback;
        // The "val " prefix is exactly four characters, so "val 50000" parses to 50000.
        if (!value.StartsWith("val ", StringComparison.Ordinal) ||
            !double.TryParse(value.AsSpan(4), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ||
            !double.IsFinite(result)) throw new InvalidDataException("Unsupported picture adjustment.");
        return result;
    }
    /// <summary>
    /// Resolves the properties for a cell spanning row to endRow and column to endColumn by
    /// applying the matching table style parts in order; without a style the explicit properties
    /// are returned as they are, even when null.
    /// </summary>
    private static A.TableCellProperties? ResolveTableCellProperties(A.TableCellProperties? explicitProperties,
        A.TableStyleEntry? style, A.TableProperties? options, int row, int column, int endRow, int endColumn, int rows, int columns)
    {
        if (style is null) return explicitProperties;
        // A table option counts only when its attribute value is exactly "1".
        bool Option(string name) => options?.GetAttributes().Any(a => a.LocalName == name && a.Value == "1") == true;
        // Merged cells use their end row and end column for the last-row and last-column tests.
        var firstRow = Option("firstRow") && row == 0; var lastRow = Option("lastRow") && endRow == rows - 1;
        var firstColumn = Option("firstCol") && column == 0; var lastColumn = Option("lastCol") && endColumn == columns - 1;
        // Later parts override earlier ones, so the order runs whole table, bands, columns, rows,
        // then corner cells, which take precedence.
        var parts = new List<string> { "wholeTbl" };
        // Banding skips the first column when it is enabled, so with firstCol on, column 1 is
        // band1V and column 2 is band2V; cells in a first or last column or row get no band.
        if (Option("bandCol") && !firstColumn && !lastColumn)
            parts.Add((column - (Option("firstCol") ? 1 : 0)) % 2 == 0 ? "band1V" : "band2V");
        if (Option("bandRow") && !firstRow && !lastRow)
            parts.Add((row - (Option("firstRow") ? 1 : 0)) % 2 == 0 ? "band1H" : "band2H");
        if (lastColumn) parts.Add("lastCol"); if (firstColumn) parts.Add("firstCol"); if (lastRow) parts.Add("lastRow"); if (firstRow) parts.Add("firstRow");
        if (firstRow && firstColumn) parts.Add("nwCell"); if (firstRow && lastColumn) parts.Add("neCell");
        if (lastRow && firstColumn) parts.Add("swCell"); if (lastRow && lastColumn) parts.Add("seCell");

        var merged = new A.TableCellProperties();
        var names = new[] { "lnL", "lnR", "lnT", "lnB" };
        var borderNames = new[]
        {
            column == 0 ? "left" : "insideV", endColumn == columns - 1 ? "right" : "insideV",
            row == 0 ? "top" : "insideH", endRow == rows - 1 ? "bottom" : "insideH"
        };
        var borders = new OpenXmlElement?[4];
        OpenXmlElement? fill = null;
        // Each part replaces the fill only if it defines one, and replaces only the border sides
        // it defines.
        foreach (var part in parts)
        {
            var section = style.ChildElements.FirstOrDefault(child => child.LocalName == part);
            var formatting = section?.ChildElements.FirstOrDefault(child => child.LocalName == "tcStyle");
            var sectionFill = formatting?.ChildElements.FirstOrDefault(child => child.LocalName == "fill")?.ChildElements.FirstOrDefault();
            if (sectionFill is not null) fill = sectionFill;
            var borderSection = formatting?.ChildElements.FirstOrDefault(child => child.LocalName == "tcBdr");
            // These bounds describe the region the part covers, such as row 0 alone for firstRow,
            // the cell's own rows for a horizontal band, or the whole table for wholeTbl.
            var firstBandRow = part is "firstRow" or "nwCell" or "neCell" ? 0 : part is "lastRow" or "swCell" or "seCell" ? rows - 1 :
                part is "band1H" or "band2H" ? row : 0;
            var lastBandRow = part is "firstRow" or "nwCell" or "neCell" ? 0 : part is "band1H" or "band2H" ? endRow : rows - 1;
            var firstBandColumn = part is "firstCol" or "nwCell" or "swCell" ? 0 : part is "lastCol" or "neCell" or "seCell" ? columns - 1 :
                part is "band1V" or "band2V" ? column : 0;
            var lastBandColumn = part is "firstCol" or "nwCell" or "swCell" ? 0 : part is "band1V" or "band2V" ? endColumn : columns - 1;
            // A cell edge on the region's edge takes the outer border (left, right, top, bottom),
            // and any other edge takes the inside border.
            borderNames[0] = column == firstBandColumn ? "left" : "insideV";
            borderNames[1] = endColumn == lastBandColumn ? "right" : "insideV";
            borderNames[2] = row == firstBandRow ? "top" : "insideH";
            borderNames[3] = endRow == lastBandRow ? "bottom" : "insideH";
            for (var side = 0; side < names.Length; side++)
            {
                var border = borderSection?.ChildElements.FirstOrDefault(child => child.LocalName == borderNames[side]);
                var outline = border?.GetFirstChild<A.Outline>();
                if (outline is not null) borders[side] = outline;
            }
        }
        // The fill element stored here is the first child of the style's fill wrapper, such as a
        // solid fill, so it is appended directly.
        if (fill is not null) merged.Append(fill.CloneNode(true));
        // All four sides are always written; a side no part defined becomes an explicit no-fill
        // line.
        for (var index = 0; index < names.Length; index++)
        {
            var namespaceUri = "http://schemas.openxmlformats.org/drawingml/2006/main";
            // The chosen outline is renamed to lnL, lnR, lnT or lnB and parsed through a tcPr
            // wrapper, so the appended child is the typed DrawingML element.
            var source = borders[index] is null ? new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get(names[index], namespaceUri),
                new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("noFill", namespaceUri))) : System.Xml.Linq.XElement.Parse(borders[index]!.OuterXml);
            source.Name = System.Xml.Linq.XName.Get(names[index], namespaceUri);
            var parsed = new A.TableCellProperties(new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("tcPr", namespaceUri), source).ToString());
            merged.Append(parsed.FirstChild!.CloneNode(true));
        }
        if (explicitProperties is null) return merged;
        // Explicit attributes and children win: each explicit child removes every same-named
        // merged child and is appended after the style content.
        merged.SetAttributes(explicitProperties.GetAttributes());
        if (explicitProperties.ChildElements.Any(child => child.LocalName == "cell3D"))
            foreach (var child in merged.ChildElements.Where(child => child.LocalName == "cell3D").ToArray()) child.Remove();
        foreach (var child in explicitProperties.ChildElements)
        {
            foreach (var existing in merged.ChildElements.Where(existing => existing.LocalName == child.LocalName).ToArray()) existing.Remove();
            merged.Append(child.CloneNode(true));
        }
        return merged;
    }
    /// <summary>
    /// Returns alternating dash and gap lengths, or null for a solid line; invalid custom dashes
    /// are logged and also fall back to solid.
    /// </summary>
    private double[]? ReadLineDashPattern(OpenXmlElement line)
    {
        var custom = line.GetFirstChild<A.CustomDash>();
        if (custom is not null)
        {
            // Taking 257 stops is enough to detect a list longer than 256 without reading all of
            // it; an empty custom dash is also rejected.
            var stops = custom.ChildElements.Take(257).ToArray();
            if (stops.Length is > 0 and <= 256) try
            {
                // The stops are flattened into dash, space pairs, so two stops give four values.
                var values = stops.SelectMany(stop => new[]
                    { ReadGradientPercentage(stop, "d", 0), ReadGradientPercentage(stop, "sp", 0) }).ToArray();
                // Every value must be in the range 1 to 100000; a zero or larger length rejects
                // the whole pattern.
                if (values.All(value => value > 0 && value <= 100000)) return values;
            }
            catch (InvalidDataException error) { _logger.LogWarning("Invalid PPTX custom dash: {0}", error.Message); return null; }
            _logger.LogWarning("Invalid or oversized PPTX custom dash; retaining a solid border.");
            return null;
        }
        // A missing preset dash, or one such as solid that is not listed below, yields null.
        var value = line.GetFirstChild<A.PresetDash>()?.GetAttributes()
            .FirstOrDefault(attribute => attribute.LocalName == "val").Value ?? string.Empty;
        return value switch
        {
            "dot" => [1, 3],
            "dash" => [4, 3],
            "dashDot" => [4, 3, 1, 3],
            "lgDash" => [8, 3],
            "lgDashDot" => [8, 3, 1, 3],
            "lgDashDotDot" => [8, 3, 1, 3, 1, 3],
            "sysDot" => [1, 1],
            "sysDash" => [3, 1],
            "sysDashDot" => [3, 1, 1, 1],
            "sysDashDotDot" => [3, 1, 1, 1, 1, 1],
            _ => null
        };
    }
    /// <summary>
    /// Read-only view of the slide numbers recorded with animation warnings during parsing.
    /// </summary>
    internal IReadOnlyCollection<int> AnimationWarningSlides => _animationWarningSlides;
    /// <summary>
    /// Only click, with and after effect time nodes count as animation effects; other node types
    /// such as sequence containers do not.
    /// </summary>
    private static bool IsAnimationEffect(P.CommonTimeNode node) =>
        node.NodeType?.InnerText is "clickEffect" or "withEffect" or "afterEffect";
}
