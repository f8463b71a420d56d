/*
 * Converts slide text into dictionaries that describe front-end elements. For an ordinary text
 * body, it walks each paragraph's runs, line breaks and fields. It builds styled segments, inserts
 * bullet markers and records each paragraph's character range. It also tracks whether all visible
 * text shares bold, italic, underline and strikethrough. The segments are then coalesced into
 * runs, and any size, font, color, alignment, anchor, wrap, inset or autofit value the text leaves
 * unset falls back to the layout placeholder and then to fixed per-type values. For SmartArt, the
 * persisted diagram drawing is mapped into slide-relative rectangle and label elements.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Builds the element dictionary for one presentation text body. When placeholderType and
    /// placeholderIndex are given, they steer every fallback lookup. The result always has
    /// "_frontType" set to "Text", even for a body with no paragraphs.
    /// </summary>
    private Dictionary<string, object> ExtractTextPropertiesFromPresentationTextBody(
        DocumentFormat.OpenXml.Presentation.TextBody pTextBody,
        SlidePart slidePart,
        PlaceholderValues? placeholderType = null,
        uint? placeholderIndex = null)
    {
        var textObj = new Dictionary<string, object> { ["_frontType"] = "Text" };
        var paragraphs = pTextBody.Descendants<global::DocumentFormat.OpenXml.Drawing.Paragraph>().ToList();
        var allSegments = new List<TextSegment>();
        var paragraphRanges = new List<Dictionary<string, object>>();
        // Character offset in the joined segment text where the next paragraph starts. It also
        // counts the newline inserted between paragraphs, so the paragraph ranges line up with
        // that text.
        var currentIndex = 0;
        // These three take the first value found in the first paragraph that has visible text;
        // later paragraphs never override them.
        double? effectiveSizePt = null;
        string? primaryFontFamily = null;
        string? primaryColor = null;
        // Starts true and is ANDed only over visible segments; hasText keeps an all-empty body
        // from reporting a vacuous true.
        var allBold = true;
        var allItalic = true;
        var allUnderline = true;
        var allStrikethrough = true;
        var hasText = false;
        string? alignment = null;
        // Resolved once from the layout placeholder and shared by the bullet, bullet-style and
        // layout helpers for every paragraph.
        var listPrototype = LayoutPlaceholderListStyle(placeholderType, placeholderIndex, slidePart);
        var firstParagraph = true;

        foreach (var paragraph in paragraphs)
        {
            var paragraphSegments = new List<TextSegment>();
            double? paragraphMaxSizePt = null;
            string? paragraphFontFamily = null;
            string? paragraphColor = null;
            // A non-null marker means the paragraph is bulleted. needsBulletMarker makes sure the
            // marker is emitted once, ahead of the first non-empty run.
            var bulletMarker = ResolveBulletMarker(paragraph, pTextBody.ListStyle, listPrototype, placeholderType, placeholderIndex, slidePart);
            var needsBulletMarker = bulletMarker != null;
            var runDefaults = ResolveRunDefaults(paragraph, pTextBody, slidePart, placeholderType, placeholderIndex);
            // Resolving null run properties against the defaults gives the paragraph-level style.
            // Its size sizes line breaks and stands in for layout when no run supplies one.
            var paragraphDefaults = ResolveRunStyle(null, runDefaults, slidePart);
            var paragraphFallbackSizePt = paragraphDefaults.SizePt;
            foreach (var child in paragraph.ChildElements)
            {
                switch (child)
                {
                    case global::DocumentFormat.OpenXml.Drawing.Run run:
                        var runProps = run.RunProperties;
                        var runStyle = ResolveRunStyle(runProps, runDefaults, slidePart);
                        var bold = runStyle.Bold;
                        var italic = runStyle.Italic;
                        var underline = runStyle.Underline;
                        var color = runStyle.Color;
                        var family = runStyle.Family;
                        var runText = NormalizeTextLineBreaks(run.Text?.Text ?? string.Empty);
                        var sizePt = runStyle.SizePt;
                        var baselinePercent = runStyle.BaselinePercent;
                        // Empty runs add no segment, set no paragraph size, font or color, and do
                        // not trigger the bullet.
                        if (string.IsNullOrEmpty(runText))
                        {
                            break;
                        }
                        // Keeps the value of the first non-empty run or field in the paragraph.
                        paragraphMaxSizePt ??= sizePt;
                        paragraphFontFamily ??= family;
                        paragraphColor ??= color;

                        if (needsBulletMarker)
                        {
                            // The bullet copies the run's emphasis, color and baseline but takes
                            // its own size and family, falling back to the run's family. The
                            // marker is added only ahead of a Run, so a paragraph holding only
                            // fields gets no marker segment even though bulletMarker still reaches
                            // the layout.
                            var (bulletFamily, bulletSizePt) = ExtractBulletStyle(paragraph, pTextBody.ListStyle, listPrototype, sizePt);
                            paragraphSegments.Add(new TextSegment(bulletMarker!, bold, italic, underline, color, bulletSizePt, baselinePercent, bulletFamily ?? family, runStyle.KerningMinimumSizePt, runStyle.Strikethrough, runStyle.LetterSpacingPt));
                            needsBulletMarker = false;
                        }

                        paragraphSegments.Add(new TextSegment(runText, bold, italic, underline, color, sizePt, baselinePercent, family, runStyle.KerningMinimumSizePt, runStyle.Strikethrough, runStyle.LetterSpacingPt));
                        break;
                    case global::DocumentFormat.OpenXml.Drawing.Break:
                        // A line break becomes an unstyled "\n" segment at the paragraph's default
                        // size, so the empty line takes paragraph-default height.
                        paragraphSegments.Add(new TextSegment("\n", false, false, false, null, paragraphFallbackSizePt, 0, null, null, false, null));
                        break;

                    case global::DocumentFormat.OpenXml.Drawing.Field field:
                        var fieldText = field.Text?.Text;
                        // Fields contribute their cached text; a field with no text is dropped.
                        if (fieldText is { Length: > 0 })
                        {
                            fieldText = NormalizeTextLineBreaks(fieldText);
                            var style = ResolveRunStyle(field.RunProperties, runDefaults, slidePart);
                            paragraphMaxSizePt ??= style.SizePt;
                            paragraphFontFamily ??= style.Family;
                            paragraphColor ??= style.Color;
                            paragraphSegments.Add(new TextSegment(fieldText, style.Bold, style.Italic, style.Underline, style.Color, style.SizePt, style.BaselinePercent, style.Family, style.KerningMinimumSizePt, style.Strikethrough, style.LetterSpacingPt));
                        }
                        break;
                }
            }

            // Only paragraphs with visible text seed the body-wide size, font and color, so a
            // leading blank paragraph cannot decide them.
            if (paragraphSegments.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
            {
                effectiveSizePt ??= paragraphMaxSizePt;
                primaryFontFamily ??= paragraphFontFamily;
                primaryColor ??= paragraphColor;
            }

            foreach (var segment in paragraphSegments)
            {
                // Whitespace segments, including the "\n" break segments with their false flags,
                // are skipped so they cannot clear allBold and the others.
                if (string.IsNullOrWhiteSpace(segment.Text))
                {
                    continue;
                }

                hasText = true;
                allBold &= segment.Bold;
                allItalic &= segment.Italic;
                allUnderline &= segment.Underline;
                allStrikethrough &= segment.Strikethrough;
            }

            // The separator newline goes into allSegments but not into any paragraph's range. For
            // "Hi" then "Yo", the ranges start at 0 and 3, each of length 2, within "Hi\nYo".
            if (!firstParagraph)
            {
                allSegments.Add(new TextSegment("\n", false, false, false, null, null, 0, null, null, false, null));
                currentIndex++;
            }
            firstParagraph = false;

            // The length includes the bullet marker and the break newlines, so each paragraph's
            // range covers them too.
            var runsLength = paragraphSegments.Sum(s => s.Text.Length);
            paragraphRanges.Add(ExtractParagraphLayout(paragraph, pTextBody.ListStyle, listPrototype, currentIndex, runsLength, paragraphMaxSizePt ?? paragraphFallbackSizePt, bulletMarker));
            currentIndex += runsLength;
            allSegments.AddRange(paragraphSegments);

            // Alignment is taken from the first paragraph that states one explicitly.
            if (alignment == null && paragraph.ParagraphProperties?.Alignment != null)
            {
                alignment = MapTextAlignment(paragraph.ParagraphProperties.Alignment.Value);
            }
        }

        var isBold = hasText && allBold;
        var isItalic = hasText && allItalic;
        var isUnderline = hasText && allUnderline;
        var layoutDefaults = LayoutPlaceholderDefRPr(placeholderType, placeholderIndex, slidePart);

        // The layout default is in hundredths of a point, so 4400 becomes 44 pt. The next line
        // supplies 36, 24, 18 or 16 pt by placeholder type, so effectiveSizePt is never null after
        // it, which the later .Value reads rely on.
        effectiveSizePt ??= layoutDefaults?.FontSize?.Value is int defaultFontSize ? defaultFontSize / 100.0 : null;
        effectiveSizePt ??= placeholderType == PlaceholderValues.Title || placeholderType == PlaceholderValues.CenteredTitle ? 36
            : placeholderType == PlaceholderValues.SubTitle ? 24
            : placeholderType == PlaceholderValues.Body ? 18 : 16;
        // The kerning threshold comes from the first visible segment; a null value becomes 0.
        var firstParagraphKerning = allSegments
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Text))
            .KerningMinimumSizePt ?? 0;

        // Runs are coalesced only after effectiveSizePt is final, since the body size, kerning and
        // body-wide strikethrough are passed in.
        var coalescedRuns = CoalesceRuns(allSegments, _ptToDesignPx, effectiveSizePt.Value, firstParagraphKerning, hasText && allStrikethrough);
        // Color and font fall back to the layout placeholder's run defaults first, then to
        // per-type resolution; both only set the body-level fill and fontFamily.
        primaryColor ??= ExtractColorFromFill(layoutDefaults?.GetFirstChild<SolidFill>());
        primaryColor ??= ResolvePlaceholderTextColor(placeholderType, slidePart);
        primaryFontFamily ??= ResolveThemeFont(layoutDefaults?.GetFirstChild<LatinFont>()?.Typeface, slidePart);
        primaryFontFamily ??= ResolvePlaceholderFont(placeholderType, slidePart);
        alignment ??= ResolvePlaceholderAlign(placeholderType, placeholderIndex, slidePart);

        // The body's own anchor wins over the placeholder's. Only center and bottom are mapped;
        // top or an unresolved anchor leaves verticalAlign unset.
        var anchor = pTextBody.BodyProperties?.Anchor?.Value;
        anchor ??= ResolvePlaceholderAnchor(placeholderType, placeholderIndex, slidePart);
        string? verticalAlign = null;
        if (anchor == TextAnchoringTypeValues.Center)
        {
            verticalAlign = "middle";
        }
        else if (anchor == TextAnchoringTypeValues.Bottom)
        {
            verticalAlign = "bottom";
        }

        textObj["text"] = string.Concat(coalescedRuns.Select(r => (string)r["text"]));

        textObj["paragraphs"] = paragraphRanges;

        // A single run with none of these override keys is fully described by the body-level keys,
        // so "runs" is left out.
        if (coalescedRuns.Count > 1 || coalescedRuns.Any(r => r.ContainsKey("fontSize") || r.ContainsKey("baseline") || r.ContainsKey("kerningMinimumSize") || r.ContainsKey("letterSpacing")))
        {
            textObj["runs"] = coalescedRuns;
        }

        // Points are converted to design pixels through _ptToDesignPx. fontSizeVh expresses that
        // size as a fraction of the design height.
        var fontSizePx = effectiveSizePt.Value * _ptToDesignPx;
        textObj["fontSize"] = fontSizePx;
        textObj["kerningMinimumSize"] = firstParagraphKerning * _ptToDesignPx;
        // One eighth of a point, expressed in design pixels.
        textObj["glyphAdvanceQuantum"] = _ptToDesignPx / 8d;
        textObj["fontSizeVh"] = fontSizePx / ConverterConstants.DesignHeight;

        if (primaryFontFamily != null)
            textObj["fontFamily"] = primaryFontFamily;

        if (primaryColor != null)
            textObj["fill"] = primaryColor;

        textObj["bold"] = isBold;
        textObj["italic"] = isItalic;
        textObj["underline"] = isUnderline;
        textObj["strikethrough"] = hasText && allStrikethrough;

        if (verticalAlign != null)
            textObj["verticalAlign"] = verticalAlign;

        if (alignment != null)
            textObj["textAlign"] = alignment;

        textObj["opacity"] = 1;

        // Line spacing is read from the first paragraph only. A percent value of 150000 gives a
        // multiplier of 1.5.
        var spacing = paragraphs.FirstOrDefault()?.ParagraphProperties?
            .GetFirstChild<LineSpacing>();
        if (spacing?.GetFirstChild<SpacingPercent>()?.Val?.Value is int percent)
        {
            textObj["naturalLineHeightMultiplier"] = percent / 100_000d;
        }
        else if (spacing?.GetFirstChild<SpacingPoints>()?.Val?.Value is int points
            && effectiveSizePt is > 0)
        {
            textObj["lineHeight"] = points / 100d / effectiveSizePt.Value;
        }

        var mode    = ResolveAutoFitMode(pTextBody.BodyProperties, placeholderType, placeholderIndex, slidePart);
        // The body's own wrap wins; otherwise the first placeholder body in the chain that sets
        // one is used. If nothing sets it, null differs from None, so wrapping stays enabled.
        var wrap    = pTextBody.BodyProperties?.Wrap?.Value
               ?? PlaceholderBodyPropertiesChain(placeholderType, placeholderIndex, slidePart)
                   .Select(body => body.Wrap?.Value)
                   .FirstOrDefault(value => value.HasValue);
        textObj["wrapEnabled"] = wrap != TextWrappingValues.None;
        // Clipping is on when either overflow attribute's XML text is "clip".
        textObj["clipOverflow"] = pTextBody.BodyProperties?.VerticalOverflow?.InnerText == "clip"
                              || pTextBody.BodyProperties?.HorizontalOverflow?.InnerText == "clip";
        textObj["scrollbarMode"] = (int)CallaVia.Studio.Domain.Elements.TextScrollbarMode.Never;
        var (insetX, insetY, insetOffsetX, insetOffsetY) = ResolveBodyInsets(pTextBody.BodyProperties, placeholderType, placeholderIndex, slidePart);
        textObj["insetX"]       = insetX;
        textObj["insetY"]       = insetY;
        textObj["insetOffsetX"] = insetOffsetX;
        textObj["insetOffsetY"] = insetOffsetY;

        // Only Normal autofit sets the autoFit keys; any other mode leaves them absent.
        if (mode == AutoFitMode.Normal)
        {
            textObj["autoFit"]         = true;
            textObj["autoFitMinScale"] = FaithfulAutoFitMinScale;
        }

        return textObj;
    }

    /// <summary>
    /// Turns a SmartArt frame into elements using the diagram's persisted drawing. Each positioned
    /// shape yields a rectangle if it has a solid fill and a centered label if it has visible text.
    /// zIndex counts up from startZIndex once per element added, and an empty list comes back when
    /// no drawing is found.
    /// </summary>
    private List<ImportedElement> ProcessSmartArtDiagram(DocumentFormat.OpenXml.Presentation.GraphicFrame frame, SlidePart slidePart,
        long frameX, long frameY, long frameW, long frameH, long slideWidth, long slideHeight, int startZIndex)
    {
        var elements = new List<ImportedElement>();
        // The relationship id in the data-model extension selects this frame's drawing part. If it
        // is missing or resolves to another part type, the slide's first persisted drawing part is
        // used instead.
        var relationshipId = frame.Graphic?.GraphicData?
            .Descendants<DocumentFormat.OpenXml.Office.Drawing.DataModelExtensionBlock>()
            .FirstOrDefault()?.RelId?.Value;
        DiagramPersistLayoutPart? layoutPart = null;
        if (relationshipId is not null && slidePart.GetPartById(relationshipId) is DiagramPersistLayoutPart exact)
            layoutPart = exact;
        layoutPart ??= slidePart.GetPartsOfType<DiagramPersistLayoutPart>().FirstOrDefault();
        var diagramRoot = layoutPart?.Drawing?.GetFirstChild<DocumentFormat.OpenXml.Office.Drawing.ShapeTree>();
        if (diagramRoot == null)
            return elements;

        var transform = diagramRoot.GetFirstChild<DocumentFormat.OpenXml.Office.Drawing.GroupShapeProperties>()
                        ?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.TransformGroup>();
        // The group transform maps the child coordinate space onto the group. Missing values
        // default to the origin and to the frame size, which leaves the scale at 1.
        var groupX = transform?.Offset?.X?.Value ?? 0L;
        var groupY = transform?.Offset?.Y?.Value ?? 0L;
        var groupWidth = transform?.Extents?.Cx?.Value ?? frameW;
        var groupHeight = transform?.Extents?.Cy?.Value ?? frameH;
        var childOffsetX = transform?.ChildOffset?.X?.Value ?? 0L;
        var childOffsetY = transform?.ChildOffset?.Y?.Value ?? 0L;
        var childWidth = transform?.ChildExtents?.Cx?.Value ?? groupWidth;
        var childHeight = transform?.ChildExtents?.Cy?.Value ?? groupHeight;
        // A zero child extent yields a scale of 1 rather than a division by zero. Child extents of
        // 2000 over a group of 1000 give a scale of 0.5.
        var childScaleX = childWidth is 0 ? 1d : (double)groupWidth / childWidth;
        var childScaleY = childHeight is 0 ? 1d : (double)groupHeight / childHeight;
        var zIndex = startZIndex;

        foreach (var shape in diagramRoot.Elements<DocumentFormat.OpenXml.Office.Drawing.Shape>())
        {
            var visualProperties = shape.GetFirstChild<DocumentFormat.OpenXml.Office.Drawing.ShapeProperties>();
            var childTransform = visualProperties?.GetFirstChild<global::DocumentFormat.OpenXml.Drawing.Transform2D>();
            // A shape without a complete offset and extents cannot be placed, so it is skipped.
            if (childTransform?.Offset?.X is null || childTransform.Offset.Y is null || childTransform.Extents?.Cx is null || childTransform.Extents.Cy is null)
                continue;

            // With groupX 0, child offset 1000, chOff 0, scale 0.5 and frameX 500, relativeX is
            // 500 and x is 1000, in the same units as slideWidth.
            var relativeX = groupX + (childTransform.Offset.X.Value - childOffsetX) * childScaleX;
            var relativeY = groupY + (childTransform.Offset.Y.Value - childOffsetY) * childScaleY;
            var x = frameX + relativeX;
            var y = frameY + relativeY;
            var width = childTransform.Extents.Cx.Value * childScaleX;
            var height = childTransform.Extents.Cy.Value * childScaleY;
            // Position and size become fractions of the slide, each clamped to the 0–1 range.
            var bounds = new ElementBounds(Math.Clamp(x / slideWidth, 0, 1), Math.Clamp(y / slideHeight, 0, 1), Math.Clamp(width / slideWidth, 0, 1), Math.Clamp(height / slideHeight, 0, 1), 0);
            if (ExtractColorFromFill(visualProperties?.GetFirstChild<SolidFill>()) is { } fill)
            {
                var card = new Dictionary<string, object> { ["shape"] = "rect", ["fill"] = fill };
                elements.Add(new ImportedElement(ElementType.Shape, bounds, JsonSerializer.Serialize(card), zIndex++));
            }

            var textBody = shape.GetFirstChild<DocumentFormat.OpenXml.Office.Drawing.TextBody>();
            // Text nodes are joined within each paragraph, whitespace-only paragraphs are dropped,
            // and the rest are joined with newlines. A shape with no text body yields an empty
            // string.
            var text = string.Join("\n", textBody?.Descendants<global::DocumentFormat.OpenXml.Drawing.Paragraph>()
                .Select(p => string.Join("", p.Descendants<global::DocumentFormat.OpenXml.Drawing.Text>().Select(t => t.Text)))
                .Where(s => !string.IsNullOrWhiteSpace(s)) ?? []);
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The label's style comes from the shape's first run properties. Bold defaults to
                // false, and the size defaults to 1800 hundredths of a point, which is 18 pt.
                var runProperties = textBody is null ? null : textBody.Descendants<global::DocumentFormat.OpenXml.Drawing.RunProperties>().FirstOrDefault();
                var runFill = ExtractColorFromFill(runProperties?.GetFirstChild<SolidFill>());
                var bold = runProperties?.Bold?.Value ?? false;
                var size = (runProperties?.FontSize?.Value ?? 1800) / 100d;
                var label = new Dictionary<string, object>
                {
                    ["_frontType"] = "Text", ["text"] = text, ["fontSize"] = size * _ptToDesignPx,
                    ["fontSizeVh"] = size * _ptToDesignPx / ConverterConstants.DesignHeight, ["textAlign"] = "center", ["verticalAlign"] = "middle",
                    ["autoFit"] = true, ["autoFitMinScale"] = FaithfulAutoFitMinScale, ["bold"] = bold, ["opacity"] = 1
                };
                if (runFill is not null) label["fill"] = runFill;
                elements.Add(new ImportedElement(ElementType.Text, bounds,
                    JsonSerializer.Serialize(label), zIndex++));
            }
        }

        return elements;
    }
}
