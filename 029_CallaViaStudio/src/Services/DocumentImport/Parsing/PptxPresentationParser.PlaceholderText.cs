/*
 * Resolves how PowerPoint shape text should look by walking the OOXML inheritance chain: the
 * slide's own settings, then the matching layout placeholder, then the slide master's text styles
 * or placeholder, then the theme. Most resolvers return the first explicit value they find, or
 * null or Unset, so callers can fall back to format defaults. Placeholders are paired with their
 * layout and master counterparts through MatchPlaceholder, using the placeholder type and index.
 * The file also merges styled text segments into run dictionaries, turns body insets from EMU into
 * design pixels, and converts a shape transform into bounds expressed as fractions of the slide.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Drawing;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Merge consecutive segments with identical styling into one run. Only
    /// segments sharing every property merge, so rich-text output is identical.
    /// </summary>
    private static List<Dictionary<string, object?>> CoalesceRuns(
        List<TextSegment> segments, double ptToDesignPx, double boxFontSizePt,
        double boxKerningPt, bool boxStrikethrough)
    {
        var runs = new List<Dictionary<string, object?>>();
        TextSegment? prev = null;
        foreach (var seg in segments)
        {
            // A segment joins the current run only when all ten compared properties match. prev
            // stays at the run's first segment, which equals every segment merged after it. For
            // example, "Hel" and "lo" with the same style become one run, "Hello".
            if (prev is { } p && p.Bold == seg.Bold && p.Italic == seg.Italic
                && p.Underline == seg.Underline && p.Color == seg.Color
                && p.Strikethrough == seg.Strikethrough && p.FontSizePt == seg.FontSizePt
                && p.Baseline == seg.Baseline && p.FontFamily == seg.FontFamily
                && p.KerningMinimumSizePt == seg.KerningMinimumSizePt
                && p.LetterSpacingPt == seg.LetterSpacingPt)
            {
                // The text value is always a string here because every run is created with
                // seg.Text.
                runs[^1]["text"] = (string)runs[^1]["text"] + seg.Text;
                continue;
            }
            var run = new Dictionary<string, object?> { ["text"] = seg.Text };
            if (seg.Bold) run["bold"] = true;
            if (seg.Italic) run["italic"] = true;
            if (seg.Underline) run["underline"] = true;
            // When the box is struck through, a plain segment still writes strikethrough = false,
            // so the run can switch off the box-level strike.
            if (seg.Strikethrough || boxStrikethrough) run["strikethrough"] = seg.Strikethrough;
            if (seg.Color is not null) run["color"] = seg.Color;
            if (seg.FontFamily is not null) run["fontFamily"] = seg.FontFamily;
            // The size is written only when it differs from the box size by more than 0.01pt. For
            // example, with an 18pt box, a 24pt segment and ptToDesignPx 2, the run gets fontSize
            // 48.
            if (seg.FontSizePt is { } runSz && Math.Abs(runSz - boxFontSizePt) > 0.01)
                run["fontSize"] = runSz * ptToDesignPx;
            // Baseline is passed through unscaled and tagged as a percent. Zero means normal
            // position and is omitted.
            if (seg.Baseline != 0) { run["baseline"] = seg.Baseline; run["baselineUnit"] = "percent"; }
            // Kerning is omitted when it matches the box value exactly, so the run inherits it
            // from the box.
            if (seg.KerningMinimumSizePt is { } kmin && kmin != boxKerningPt)
                run["kerningMinimumSize"] = kmin * ptToDesignPx;
            if (seg.LetterSpacingPt is { } ls) run["letterSpacing"] = ls * ptToDesignPx;
            runs.Add(run);
            prev = seg;
        }
        return runs;
    }

    /// <summary>
    /// Reads the solid fill of the master's level-1 default run properties. Title and CenteredTitle
    /// use TitleStyle; every other type, including a null type, uses BodyStyle.
    /// </summary>
    private string? ResolvePlaceholderTextColor(PlaceholderValues? phType, SlidePart slidePart)
    {
        var master = slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles;
        if (master is null)
            return null;

        // Master per-type default text color.
        OpenXmlCompositeElement? style =
            phType == PlaceholderValues.Title || phType == PlaceholderValues.CenteredTitle
                ? master.TitleStyle
                : master.BodyStyle;
        var solidFill = style?
            .GetFirstChild<Level1ParagraphProperties>()?
            .GetFirstChild<DefaultRunProperties>()?
            .GetFirstChild<SolidFill>();

        return ExtractColorFromFill(solidFill);
    }

    /// <summary>
    /// Uses the same master style choice as the color lookup, but reads the Latin typeface and
    /// resolves theme tokens such as +mn-lt to a concrete font name.
    /// </summary>
    private static string? ResolvePlaceholderFont(PlaceholderValues? phType, SlidePart slidePart)
    {
        var master = slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles;
        if (master is null)
            return null;

        OpenXmlCompositeElement? style =
            phType == PlaceholderValues.Title || phType == PlaceholderValues.CenteredTitle
                ? master.TitleStyle
                : master.BodyStyle;
        var typeface = style?
            .GetFirstChild<Level1ParagraphProperties>()?
            .GetFirstChild<DefaultRunProperties>()?
            .GetFirstChild<LatinFont>()?
            .Typeface?.Value;

        return ResolveThemeFont(typeface, slidePart);
    }

    private static string? ResolvePlaceholderAlign(PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        // OOXML default alignment is left; only return an explicit value.
        // The layout placeholder's lstStyle is consulted before the master's text style.
        if (LevelParagraphProperties(LayoutPlaceholderListStyle(phType, phIdx, slidePart), 0)
                is TextParagraphPropertiesType layoutLevel1
            && layoutLevel1.Alignment?.Value is TextAlignmentTypeValues layoutValue)
        {
            // An alignment set on the layout placeholder's level-1 list style takes precedence
            // over the master.
            return MapTextAlignment(layoutValue);
        }

        var master = slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles;
        OpenXmlCompositeElement? style = phType == PlaceholderValues.Title || phType == PlaceholderValues.CenteredTitle
            ? master?.TitleStyle
            : master?.BodyStyle;

        // Returns null when the master does not set alignment either, which leaves the OOXML left
        // default to the caller.
        if (style?.GetFirstChild<Level1ParagraphProperties>()?.Alignment?.Value is not { } value)
            return null;

        return MapTextAlignment(value);
    }

    /// <summary>
    /// Returns the bullet text to prepend, with two trailing spaces, or null when there is no
    /// bullet. The level selects which list-style level is consulted in each scope.
    /// </summary>
    private static string? ResolveBulletMarker(Drawing.Paragraph para, Drawing.ListStyle? txBodyListStyle, Drawing.ListStyle? layoutListStyle, PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        // Determine paragraph level (0-based)
        var level = para.ParagraphProperties?.Level?.Value ?? 0;

        // OOXML inheritance order: slide paragraph -> slide txBody.lstStyle -> layout body/title lstStyle -> master text style.
        // Explicit spNoBullet on an earlier scope intentionally stops fallback to later scopes.
        bool isBodyPlaceholder = phType == PlaceholderValues.Body || phType == PlaceholderValues.SubTitle
            || phType == PlaceholderValues.Object || (phType is null && phIdx.HasValue);
        // The master body style is a candidate only for body-like placeholders. A placeholder with
        // an index but no type counts as body, while titles never inherit master bullets.
        OpenXmlCompositeElement?[] candidates = new OpenXmlCompositeElement?[]
        {
            para.ParagraphProperties,
            LevelParagraphProperties(txBodyListStyle, level),
            LevelParagraphProperties(layoutListStyle, level),
            isBodyPlaceholder
                ? LevelParagraphProperties(slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles?.BodyStyle, level)
                : null,
        };

        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                continue;
            }
            // A buNone in any scope ends the search with no bullet, even if a later scope defines
            // one.
            if (candidate.GetFirstChild<NoBullet>() is not null)
            {
                return null;
            }

            // An empty buChar does not end the search; the same candidate is still checked for
            // auto-numbering, and then the next scope.
            if (candidate.GetFirstChild<CharacterBullet>() is { Char.Value: { } bulletChar } && !string.IsNullOrEmpty(bulletChar))
            {
                return bulletChar + "  ";
            }
            // The actual number is not computed.
            if (candidate.GetFirstChild<AutoNumberedBullet>() is not null)
            {
                // AutoNumbered bullets get a fallback marker — emit "•".
                return "•  ";
            }
        }
        // No scope defined a bullet, so the paragraph gets no marker.
        return null;
    }

    private static Drawing.ListStyle? LayoutPlaceholderListStyle(
        PlaceholderValues? phType,
        uint? phIdx,
        SlidePart slidePart) =>
        MatchPlaceholder(slidePart.SlideLayoutPart?.SlideLayout?.CommonSlideData?.ShapeTree, phType, phIdx)
            ?.TextBody?.ListStyle;

    /// <summary>
    /// Only the level-1 default run properties of the layout placeholder's list style are returned;
    /// deeper levels are not consulted.
    /// </summary>
    private static Drawing.DefaultRunProperties? LayoutPlaceholderDefRPr(
        PlaceholderValues? phType,
        uint? phIdx,
        SlidePart slidePart) =>
        MatchPlaceholder(slidePart.SlideLayoutPart?.SlideLayout?.CommonSlideData?.ShapeTree, phType, phIdx)
            ?.TextBody?.ListStyle?.GetFirstChild<Drawing.Level1ParagraphProperties>()
            ?.GetFirstChild<Drawing.DefaultRunProperties>();

    /// <summary>
    /// Returns a concrete font name, or null when the name is empty, is an unsupported token, or
    /// the theme has no entry for it.
    /// </summary>
    private static string? ResolveThemeFont(string? typeface, SlidePart slidePart)
    {
        if (string.IsNullOrEmpty(typeface)) return null;
        // Only theme-reference tokens (+mj-lt/+mn-lt/+mj-ea/...) need the theme. A
        // literal OS font name is already concrete.
        if (!typeface.StartsWith('+'))
        {
            return typeface;
        }

        // Only the six major/minor × Latin/East Asian/complex-script tokens are understood; any
        // other '+' token yields null.
        if (typeface != "+mj-lt" && typeface != "+mn-lt"
            && typeface != "+mj-ea" && typeface != "+mn-ea"
            && typeface != "+mj-cs" && typeface != "+mn-cs")
        {
            return null;
        }

        // Font scheme lookup order: the slide's theme override, then the layout's theme override,
        // then the master's theme, then the presentation's theme.
        var fontScheme = slidePart.GetPartsOfType<ThemeOverridePart>().FirstOrDefault()?.ThemeOverride?.FontScheme
            ?? slidePart.SlideLayoutPart?.GetPartsOfType<ThemeOverridePart>().FirstOrDefault()?.ThemeOverride?.FontScheme
            ?? slidePart.SlideLayoutPart?.SlideMasterPart?.ThemePart?.Theme?.ThemeElements?.FontScheme
            ?? slidePart.GetParentParts().OfType<PresentationPart>().FirstOrDefault()?.ThemePart?.Theme?.ThemeElements?.FontScheme;
        // "+mj" tokens pick the major (heading) font and all others the minor (body) font.
        OpenXmlCompositeElement? font = typeface.StartsWith("+mj", StringComparison.Ordinal) ? fontScheme?.MajorFont : fontScheme?.MinorFont;
        // The last two characters pick the script. For example, "+mn-ea" reads the minor font's
        // East Asian typeface, while "-lt" falls through to Latin.
        string? resolved = typeface[^2..] switch
        {
            "ea" => font?.GetFirstChild<EastAsianFont>()?.Typeface?.Value,
            "cs" => font?.GetFirstChild<ComplexScriptFont>()?.Typeface?.Value,
            _ => font?.GetFirstChild<LatinFont>()?.Typeface?.Value,
        };
        // A blank typeface in the theme is treated as absent.
        return string.IsNullOrWhiteSpace(resolved)
            ? null
            : resolved;
    }

    /// <summary>
    /// The level is clamped to 0–8, so a negative level maps to lvl1pPr and anything above 8 maps
    /// to lvl9pPr.
    /// </summary>
    private static OpenXmlCompositeElement? LevelParagraphProperties(OpenXmlCompositeElement? bodyStyle, int level) =>
        Math.Clamp(level, 0, 8) switch
        {
            0 => bodyStyle?.GetFirstChild<Level1ParagraphProperties>(),
            1 => bodyStyle?.GetFirstChild<Level2ParagraphProperties>(),
            2 => bodyStyle?.GetFirstChild<Level3ParagraphProperties>(),
            3 => bodyStyle?.GetFirstChild<Level4ParagraphProperties>(),
            4 => bodyStyle?.GetFirstChild<Level5ParagraphProperties>(),
            5 => bodyStyle?.GetFirstChild<Level6ParagraphProperties>(),
            6 => bodyStyle?.GetFirstChild<Level7ParagraphProperties>(),
            7 => bodyStyle?.GetFirstChild<Level8ParagraphProperties>(),
            _ => bodyStyle?.GetFirstChild<Level9ParagraphProperties>(),
        };

    /// <summary>
    /// The layout placeholder's bodyPr, then the master's — the OOXML
    /// inheritance order behind the slide's own bodyPr.
    /// </summary>
    private static IEnumerable<BodyProperties> PlaceholderBodyPropertiesChain(
        PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        // The layout is searched before the master. The iterator is lazy, so callers that stop
        // early never query the master.
        foreach (var shapeTree in new[]
        {
            slidePart.SlideLayoutPart?.SlideLayout?.CommonSlideData?.ShapeTree,
            slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree,
        })
        {
            var bodyPr = MatchPlaceholder(shapeTree, phType, phIdx)?.TextBody?.BodyProperties;
            if (bodyPr is not null)
            {
                yield return bodyPr;
            }
        }
    }

    private static TextAnchoringTypeValues? ResolvePlaceholderAnchor(
        PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        // Returns the first explicit anchor. The slide's own bodyPr is not checked here.
        foreach (var bodyPr in PlaceholderBodyPropertiesChain(phType, phIdx, slidePart))
        {
            if (bodyPr.Anchor?.Value is { } value)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// When a bodyPr carries several autofit children, the check order normAutofit, spAutoFit,
    /// noAutofit decides which one wins.
    /// </summary>
    private static AutoFitMode AutoFitOf(BodyProperties? bodyPr)
    {
        if (bodyPr is null)
        {
            return AutoFitMode.Unset;
        }
        if (bodyPr.GetFirstChild<NormalAutoFit>() != null)
        {
            return AutoFitMode.Normal;
        }
        if (bodyPr.GetFirstChild<ShapeAutoFit>() != null)
        {
            return AutoFitMode.Shape;
        }
        if (bodyPr.GetFirstChild<NoAutoFit>() != null)
        {
            return AutoFitMode.None;
        }
        return AutoFitMode.Unset;
    }

    private static AutoFitMode ResolveAutoFitMode(
        BodyProperties? slideBodyPr, PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        // An autofit set on the slide's own bodyPr wins over inherited values.
        var onSlide = AutoFitOf(slideBodyPr);
        if (onSlide != AutoFitMode.Unset)
        {
            return onSlide;
        }
        foreach (var bodyPr in PlaceholderBodyPropertiesChain(phType, phIdx, slidePart))
        {
            var mode = AutoFitOf(bodyPr);
            if (mode != AutoFitMode.Unset)
            {
                return mode;
            }
        }
        return AutoFitMode.Unset;
    }

    /// <summary>
    /// The tuple's names do not match its contents. It returns the total horizontal inset, the
    /// total vertical inset, then half of left minus right and half of top minus bottom, all in
    /// design pixels.
    /// </summary>
    private (double left, double top, double right, double bottom) ResolveBodyInsets(
        BodyProperties? slideBodyPr, PlaceholderValues? phType, uint? phIdx, SlidePart slidePart)
    {
        (long? left, long? top, long? right, long? bottom) insets = default;
        ReadInsets(slideBodyPr, ref insets);
        // Inherited bodyPr elements are read only when the slide leaves at least one side unset.
        // The loop stops as soon as all four sides are known.
        if (insets.left == null || insets.top == null || insets.right == null || insets.bottom == null)
        {
            foreach (var bodyPr in PlaceholderBodyPropertiesChain(phType, phIdx, slidePart))
            {
                ReadInsets(bodyPr, ref insets);
                if (insets.left != null && insets.top != null && insets.right != null && insets.bottom != null)
                {
                    break;
                }
            }
        }
        // Unset sides take the OOXML defaults of 91440 EMU (0.1 inch) left/right and 45720 EMU
        // (0.05 inch) top/bottom.
        var left = insets.left ?? 91440L;
        var right = insets.right ?? 91440L;
        var top = insets.top ?? 45720L;
        var bottom = insets.bottom ?? 45720L;

        double pxPerEmu = _ptToDesignPx / EmuPerPoint;
        // For example, with left 182880 and right 91440 EMU, the first value is 274320·pxPerEmu
        // and the third is 45720·pxPerEmu, which shifts the text centre right.
        return ((left + right) * pxPerEmu,
                (top + bottom) * pxPerEmu,
                (left - right) * pxPerEmu / 2,
                (top - bottom) * pxPerEmu / 2);
    }

    private ElementBounds NormalizeBounds(Drawing.Transform2D transform, long slideWidth, long slideHeight)
    {
        double x = transform.Offset?.X?.Value ?? 0;
        double y = transform.Offset?.Y?.Value ?? 0;
        double w = transform.Extents?.Cx?.Value ?? 0;
        double h = transform.Extents?.Cy?.Value ?? 0;
        // OOXML stores rotation in 60000ths of a degree, so 5400000 becomes 90. A negative
        // rotation keeps its sign after the % 360.
        var rotation = (transform.Rotation?.Value ?? 0) / 60_000.0 % 360;
        // Unless the centre pivot is preserved, the offset is passed through CenterPivotToTopLeft
        // with the size and rotation.
        if (!_preserveCenterPivot)
        {
            (x, y) = CenterPivotToTopLeft(x, y, w, h, rotation);
        }
        // Position and size become fractions of the slide's width and height. Negative sizes are
        // clamped to zero.
        return new ElementBounds(x / slideWidth, y / slideHeight, Math.Max(0, w / slideWidth), Math.Max(0, h / slideHeight), rotation);
    }
}
