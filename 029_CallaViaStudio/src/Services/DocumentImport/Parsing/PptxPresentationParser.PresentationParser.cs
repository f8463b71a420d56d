/*
 * Works out the formatting of PPTX text runs, places grouped shapes in slide space and turns
 * gradient fills into SVG gradients. ResolveRunDefaults builds an ordered chain of inherited run
 * defaults, and ResolveRunStyle uses that chain to fill in any property the run leaves unset.
 * CreateGradient handles linear fills itself and passes other fills to CreateCircularGradient,
 * which reads rectangle attributes through ReadGradientPercentage. ImportGradientBackground wraps
 * the gradient in a full-size SVG and stores it under a new key. The logger, the color context and
 * the storage client are instance state shared by these methods.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Always returns six entries, any of which may be null, ordered from most to least specific:
    /// the paragraph's own defaults, the shape's list style, the matching layout placeholder, the
    /// matching master placeholder, the master text style for this placeholder kind, and the
    /// presentation-wide default text style. The last four are read at the paragraph's level.
    /// </summary>
    private static DefaultRunProperties[] ResolveRunDefaults(
        Paragraph paragraph,
        DocumentFormat.OpenXml.Presentation.TextBody body,
        SlidePart slide,
        PlaceholderValues? placeholderType,
        uint? placeholderIndex)
    {
        // An absent level attribute means the first level, 0.
        int level = paragraph.ParagraphProperties?.Level?.Value ?? 0;
        var layout = MatchPlaceholder(
            slide.SlideLayoutPart?.SlideLayout?.CommonSlideData?.ShapeTree,
            placeholderType,
            placeholderIndex);
        var master = MatchPlaceholder(
            slide.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree,
            placeholderType,
            placeholderIndex);
        var styles = slide.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles;
        // Title and centered-title placeholders take the title style. A shape with neither a
        // placeholder type nor an index takes the "other" style. Any other placeholder takes the
        // body style, including one that has an index but no type.
        OpenXmlCompositeElement style =
            placeholderType == PlaceholderValues.Title
            || placeholderType == PlaceholderValues.CenteredTitle
                ? styles?.TitleStyle
                : placeholderType == null && placeholderIndex == null
                    ? styles?.OtherStyle
                    : styles?.BodyStyle;
        // The presentation part is found among the slide's parent parts, and a missing one simply
        // leaves the last chain entry null.
        var presentation = slide.GetParentParts().OfType<PresentationPart>().FirstOrDefault()?.Presentation;
        return
        [
            paragraph.ParagraphProperties?.GetFirstChild<DefaultRunProperties>(),
            LevelParagraphProperties(body.ListStyle, level)
                ?.GetFirstChild<DefaultRunProperties>(),
            LevelParagraphProperties(layout?.TextBody?.ListStyle, level)
                ?.GetFirstChild<DefaultRunProperties>(),
            LevelParagraphProperties(master?.TextBody?.ListStyle, level)
                ?.GetFirstChild<DefaultRunProperties>(),
            LevelParagraphProperties(style, level)
                ?.GetFirstChild<DefaultRunProperties>(),
            LevelParagraphProperties(presentation?.DefaultTextStyle, level)
                ?.GetFirstChild<DefaultRunProperties>()
        ];
    }

    /// <summary>
    /// Explicit run properties win. Each entry in the defaults chain then fills only the properties
    /// that are still null, so an earlier entry shadows a later one. A null runProperties falls
    /// through to the chain entirely.
    /// </summary>
    private RunStyle ResolveRunStyle(
        TextCharacterPropertiesType runProperties,
        DefaultRunProperties[] defaults,
        SlidePart slide)
    {
        string fontFamily = ResolveThemeFont(
            runProperties?.GetFirstChild<LatinFont>()?.Typeface?.Value, slide);
        double? fontSizePoints = runProperties?.FontSize?.Value;
        bool? bold = runProperties?.Bold?.Value;
        bool? italic = runProperties?.Italic?.Value;
        TextUnderlineValues? underline = runProperties?.Underline?.Value;
        TextStrikeValues? strike = runProperties?.Strike?.Value;
        int? kerning = runProperties?.Kerning?.Value;
        int? spacing = runProperties?.Spacing?.Value;
        int? baseline = runProperties?.Baseline?.Value;
        SolidFill solidFill = runProperties?.GetFirstChild<SolidFill>();
        foreach (var defaultProperties in defaults)
        {
            // The ??= short-circuits, so the theme font is resolved again only while no family has
            // been found yet.
            fontFamily ??= ResolveThemeFont(
                defaultProperties?.GetFirstChild<LatinFont>()?.Typeface?.Value, slide);
            fontSizePoints ??= defaultProperties?.FontSize?.Value;
            bold ??= defaultProperties?.Bold?.Value;
            italic ??= defaultProperties?.Italic?.Value;
            underline ??= defaultProperties?.Underline?.Value;
            strike ??= defaultProperties?.Strike?.Value;
            kerning ??= defaultProperties?.Kerning?.Value;
            spacing ??= defaultProperties?.Spacing?.Value;
            baseline ??= defaultProperties?.Baseline?.Value;
            solidFill ??= defaultProperties?.GetFirstChild<SolidFill>();
        }

        // Unset flags become false. Underline counts unless it is None, and strike unless it is
        // NoStrike. Sizes are stored in hundredths, so a font size of 1800 becomes 18 points and a
        // spacing of 150 becomes 1.5. Negative kerning clamps to 0. The baseline divides by 1000,
        // so 30000 becomes 30.
        return new RunStyle(
            fontFamily,
            bold == true,
            italic == true,
            underline.HasValue && underline.Value != TextUnderlineValues.None,
            Math.Max(0, kerning ?? 0) / 100d,
            strike.HasValue && strike.Value != TextStrikeValues.NoStrike,
            ExtractColorFromFill(solidFill),
            spacing.HasValue ? spacing.Value / 100d : null,
            (baseline ?? 0) / 1000d,
            fontSizePoints.HasValue ? fontSizePoints.Value / 100d : null);
    }

    /// <summary>
    /// Element bounds arrive as slide fractions in the group's child coordinate space and are
    /// rewritten in place into the group's parent space. If any transform part is missing, or the
    /// child extents are not positive (which would divide by zero), the elements are left
    /// unchanged.
    /// </summary>
    private void ApplyGroupTransform(
        List<ImportedElement> elements,
        DocumentFormat.OpenXml.Presentation.GroupShape group,
        long slideWidth,
        long slideHeight)
    {
        var xfrm = group.GroupShapeProperties?.GetFirstChild<TransformGroup>();
        if (xfrm?.Offset is null || xfrm.Extents is null || xfrm.ChildOffset is null ||
            xfrm.ChildExtents is null) return;

        double childWidth = xfrm.ChildExtents.Cx?.Value ?? 0;
        double childHeight = xfrm.ChildExtents.Cy?.Value ?? 0;
        if (childWidth <= 0 || childHeight <= 0) return;

        // The scale is the group's extent over its child extent. For example, an extent of 2000
        // over a child extent of 1000 gives a scale of 2.
        double scaleX = (xfrm.Extents.Cx?.Value ?? 0) / childWidth;
        double scaleY = (xfrm.Extents.Cy?.Value ?? 0) / childHeight;
        double originX = xfrm.Offset.X?.Value ?? 0;
        double originY = xfrm.Offset.Y?.Value ?? 0;
        double childX = xfrm.ChildOffset.X?.Value ?? 0;
        double childY = xfrm.ChildOffset.Y?.Value ?? 0;
        // Rotation is stored in 60000ths of a degree, so 5400000 is 90 degrees.
        double groupRotation = (xfrm.Rotation?.Value ?? 0) / 60000d;
        double radians = groupRotation * Math.PI / 180d;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        // Because childWidth times scaleX equals the group extent, this is the group offset plus
        // half its extent.
        double centerX = originX + childWidth * scaleX / 2d;
        double centerY = originY + childHeight * scaleY / 2d;
        bool horizontalFlip = xfrm.HorizontalFlip?.Value == true;
        bool verticalFlip = xfrm.VerticalFlip?.Value == true;
        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            var bounds = element.Bounds;
            double childRotation = bounds.Rotation * Math.PI / 180d;
            double childCos = Math.Cos(childRotation);
            double childSin = Math.Sin(childRotation);
            // A rotated child under unequal scales takes the length of its scaled axis vector.
            // With no child rotation this reduces to width times scaleX and height times scaleY.
            double width = bounds.Width * slideWidth * Math.Sqrt(
                scaleX * scaleX * childCos * childCos +
                scaleY * scaleY * childSin * childSin);
            double height = bounds.Height * slideHeight * Math.Sqrt(
                scaleX * scaleX * childSin * childSin +
                scaleY * scaleY * childCos * childCos);
            // The child center is converted to EMUs, shifted by the child offset, scaled, then
            // moved to the group offset.
            double localCenterX = originX + ((bounds.X + bounds.Width / 2d) * slideWidth - childX) * scaleX;
            double localCenterY = originY + ((bounds.Y + bounds.Height / 2d) * slideHeight - childY) * scaleY;
            // Flips mirror the offset about the group center before the group rotation is applied.
            double dx = (localCenterX - centerX) * (horizontalFlip ? -1 : 1);
            double dy = (localCenterY - centerY) * (verticalFlip ? -1 : 1);
            localCenterX = centerX + dx * cos - dy * sin;
            localCenterY = centerY + dx * sin + dy * cos;
            // The child's angle after scaling. When exactly one axis is flipped (the XOR), the
            // angle's sense reverses before the group rotation is added.
            double rotation = Math.Atan2(scaleY * childSin, scaleX * childCos) * 180d / Math.PI;
            double total = groupRotation + ((horizontalFlip ^ verticalFlip) ? -rotation : rotation);
            // A nonzero term means the scales differ and the child is not axis-aligned, so the
            // true result is a shear that one rotation angle cannot express.
            if (Math.Abs((scaleX * scaleX - scaleY * scaleY) * childSin * childCos) > 1e-3)
                _logger.LogWarning(
                    "Anisotropic group transform contains shear that cannot be represented by an editable element.");
            // The with expression keeps all other element data and replaces only the bounds,
            // converted from the center back to a top-left corner in slide fractions.
            elements[i] = element with
            {
                Bounds = new ElementBounds(
                    (localCenterX - width / 2d) / slideWidth,
                    (localCenterY - height / 2d) / slideHeight,
                    width / slideWidth,
                    height / slideHeight,
                    total)
            };
        }
        // This warning is logged once per flipped group, not once per element.
        if (horizontalFlip || verticalFlip)
            _logger.LogWarning(
                "Group reflection changes placement; reflected glyphs/images are not supported.");
    }

    /// <summary>
    /// Stops are sorted by position. Taking 257 is enough to detect more than 256 stops without
    /// materializing all of them. Fewer than two or more than 256 stops returns null with a
    /// warning.
    /// </summary>
    private System.Xml.Linq.XElement? CreateGradient(GradientFill fill, double width, double height)
    {
        var linear = fill.GetFirstChild<LinearGradientFill>();
        var stops = fill.GetFirstChild<GradientStopList>()?.Elements<GradientStop>()
            .OrderBy(stop => stop.Position?.Value ?? 0).Take(257).ToArray();
        if (stops is null || stops.Length is < 2 or > 256) {
            _logger.LogWarning("Unsupported PPTX gradient geometry or stop count.");
            return null;
        }
        var ns = (System.Xml.Linq.XNamespace)"http://www.w3.org/2000/svg";
        System.Xml.Linq.XElement node;
        if (linear is not null) {
            // When the scaled flag is set, the direction vector is stretched by the box aspect and
            // then renormalized to unit length.
            double radians = (linear.Angle?.Value ?? 0) / 60000d * Math.PI / 180d;
            double dx = Math.Cos(radians), dy = Math.Sin(radians);
            if (linear.Scaled?.Value == true) { dx *= width; dy *= height; }
            double scale = Math.Sqrt(dx * dx + dy * dy);
            dx /= scale; dy /= scale;
            // Half is the box's half extent projected onto the direction, so the gradient line
            // spans the whole box. For example, angle 0 on a 100 by 50 box gives x1 0, x2 100 and
            // y1 = y2 = 25.
            double half = (Math.Abs(dx) * width + Math.Abs(dy) * height) / 2d;
            node = new System.Xml.Linq.XElement(ns + "linearGradient",
                new System.Xml.Linq.XAttribute("x1", Number(width / 2 - dx * half)),
                new System.Xml.Linq.XAttribute("y1", Number(height / 2 - dy * half)),
                new System.Xml.Linq.XAttribute("x2", Number(width / 2 + dx * half)),
                new System.Xml.Linq.XAttribute("y2", Number(height / 2 + dy * half)));
        } else {
            node = CreateCircularGradient(fill, width, height);
            if (node is null) {
                _logger.LogWarning("Unsupported PPTX path gradient geometry.");
                return null;
            }
        }
        // The fixed id is what ImportGradientBackground references through url(#pptxGradient).
        // userSpaceOnUse puts the coordinates in the width and height units used above.
        node.SetAttributeValue("id", "pptxGradient");
        node.SetAttributeValue("gradientUnits", "userSpaceOnUse");
        foreach (var stop in stops) {
            // An unresolved stop color, including the case where no color context is set, throws
            // rather than dropping the stop, so the whole gradient fails.
            string? color = _colorCtx?.ResolveColorContainer(stop);
            if (color is null) throw new InvalidDataException("Cannot resolve PPTX gradient stop color.");
            node.Add(new System.Xml.Linq.XElement(ns + "stop",
                new System.Xml.Linq.XAttribute("offset", Number(Math.Clamp((stop.Position?.Value ?? 0) / 100000d, 0, 1))),
                new System.Xml.Linq.XAttribute("stop-color", color),
                new System.Xml.Linq.XAttribute("stop-opacity", Number(ExtractAlphaFraction(stop)))));
        }
        return node;
    }

    /// <summary>
    /// Only circle path fills qualify. The fill-to rectangle must collapse to a single focus point
    /// (left plus right is 1, top plus bottom is 1), and the tile rectangle must be all zero, or
    /// the method returns null. The radius is half the diagonal so the circle reaches the corners.
    /// For example, l and r of 50000 each put the focus at the box center.
    /// </summary>
    private static System.Xml.Linq.XElement? CreateCircularGradient(
        GradientFill fill,
        double width,
        double height)
    {
        var path = fill.GetFirstChild<PathGradientFill>();
        if (path?.Path?.Value != PathShadeValues.Circle)
            return null;
        var rect = path.GetFirstChild<FillToRectangle>();
        double focusX = ReadGradientPercentage(rect, "l", 0.5);
        double focusY = ReadGradientPercentage(rect, "t", 0.5);
        double focusX2 = ReadGradientPercentage(rect, "r", 0.5);
        double focusY2 = ReadGradientPercentage(rect, "b", 0.5);
        var tile = fill.GetFirstChild<TileRectangle>();
        if (Math.Abs(focusX + focusX2 - 1d) > 1e-5 || Math.Abs(focusY + focusY2 - 1d) > 1e-5 ||
            ReadGradientPercentage(tile, "l", 0) != 0 || ReadGradientPercentage(tile, "t", 0) != 0 ||
            ReadGradientPercentage(tile, "r", 0) != 0 || ReadGradientPercentage(tile, "b", 0) != 0)
            return null;
        return new System.Xml.Linq.XElement((System.Xml.Linq.XNamespace)"http://www.w3.org/2000/svg"
            + "radialGradient",
            new System.Xml.Linq.XAttribute("cx", Number(width / 2)),
            new System.Xml.Linq.XAttribute("cy", Number(height / 2)),
            new System.Xml.Linq.XAttribute("r", Number(Math.Sqrt(width * width + height * height) / 2)),
            new System.Xml.Linq.XAttribute("fx", Number(focusX * width)),
            new System.Xml.Linq.XAttribute("fy", Number(focusY * height)));
    }

    /// <summary>
    /// Reads an unqualified attribute by local name. A missing or empty attribute returns the
    /// fallback. A value ending in % is divided by 100 and any other by 100000, so "25%" and
    /// "25000" both give 0.25. Text that does not parse, or parses to a non-finite number, throws.
    /// </summary>
    private static double ReadGradientPercentage(
        OpenXmlElement? element,
        string name,
        double fallback)
    {
        string? raw = element?.GetAttributes().FirstOrDefault(
            attribute => attribute.LocalName == name && attribute.NamespaceUri.Length == 0).Value;
        if (string.IsNullOrEmpty(raw)) return fallback;
        bool percent = raw.EndsWith('%');
        if (!double.TryParse(
                percent ? raw[..^1] : raw,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value) ||
            !double.IsFinite(value))
            throw new InvalidDataException("Invalid PPTX gradient percentage.");
        return value / (percent ? 100d : 100000d);
    }

    /// <summary>
    /// Returns null when the gradient is unsupported. Otherwise it draws one rectangle over the
    /// design-size canvas, filled with the gradient, uploads the result as SVG, and returns the
    /// storage key.
    /// </summary>
    private async Task<string?> ImportGradientBackground(
        GradientFill fill,
        Guid organizationId,
        CancellationToken ct)
    {
        const double width = ConverterConstants.DesignWidth, height = ConverterConstants.DesignHeight;
        var gradient = CreateGradient(fill, width, height);
        if (gradient is null) return null;
        var ns = (System.Xml.Linq.XNamespace)"http://www.w3.org/2000/svg";
        var svg = new System.Xml.Linq.XElement(ns + "svg",
            new System.Xml.Linq.XAttribute("width", Number(width)),
            new System.Xml.Linq.XAttribute("height", Number(height)),
            new System.Xml.Linq.XAttribute("viewBox", "0 0 " + Number(width) + " " + Number(height)),
            new System.Xml.Linq.XElement(ns + "defs", gradient),
            new System.Xml.Linq.XElement(ns + "rect",
                new System.Xml.Linq.XAttribute("width", Number(width)),
                new System.Xml.Linq.XAttribute("height", Number(height)),
                new System.Xml.Linq.XAttribute("fill", "url(#pptxGradient)")));
        // A fresh GUID in N format (no hyphens) gives every upload its own key under the
        // organization's import prefix.
        string key = $"import/{organizationId}/{Guid.NewGuid():N}.svg";
        // The SVG is serialized without indentation and encoded as UTF-8 before upload.
        using var output = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
            svg.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)));
        await _storage.UploadObjectAsync(key, output, "image/svg+xml", ct);
        return key;
    }
}
