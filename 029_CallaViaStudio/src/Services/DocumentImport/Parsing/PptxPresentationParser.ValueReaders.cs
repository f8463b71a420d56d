/*
 * Converts raw OpenXML attributes and elements from the PPTX parser into numbers, flags and
 * fallback values. The scale-pair and angle readers return false when markup has unexpected
 * children or attributes or holds non-integer text, and they still fill their out values. The
 * layout readers walk the cascade chain in order and take the first match. Insets fill only slots
 * that are still unset. Two record structs carry per-run text styling.
 */
using System;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// A null pair counts as success with both values left at the default. Values are in
    /// thousandths of a percent, so x="50000" gives 0.5. A missing x or y yields a null Value,
    /// which fails to parse and returns false.
    /// </summary>
    private static bool TryReadScalePair(
        OpenXmlElement? pair,
        double defaultValue,
        out double x,
        out double y)
    {
        x = y = defaultValue;
        if (pair is null) return true;
        var attributes = pair.GetAttributes();
        if (pair.HasChildren || attributes.Any(a =>
            a.LocalName is not ("x" or "y") || a.NamespaceUri.Length != 0))
            return false;
        if (!int.TryParse(attributes.FirstOrDefault(a => a.LocalName == "x").Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawX) ||
            !int.TryParse(attributes.FirstOrDefault(a => a.LocalName == "y").Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawY))
            return false;
        x = rawX / 100000.0;
        y = rawY / 100000.0;
        return true;
    }

    /// <summary>
    /// Detects animations that change position or size: motion paths, Animate on
    /// ppt_x/ppt_y/ppt_w/ppt_h, or an effect filter whose name before '(' is listed. For example,
    /// "box(in)" reduces to "box".
    /// </summary>
    private static bool HasAnimatedBounds(CommonBehavior common)
        => (common.Parent is AnimateMotion ||
            (common.Parent is Animate &&
                common.AttributeNameList?.Elements<AttributeName>().Any(a =>
                    a.InnerText is "ppt_x" or "ppt_y" or "ppt_w" or "ppt_h") == true)) ||
            (common.Parent is AnimateEffect effect &&
                effect.Filter?.Value?.Split('(')[0].Trim().ToLowerInvariant() is
                "box" or "dot" or "circle" or "diamond" or "plus" or "zoom" or "wheelreverse");

    /// <summary>
    /// Accepts only non-namespaced attributes with exactly these values; any other name or value
    /// returns false.
    /// </summary>
    private static bool IsSupportedTransformAttribute(OpenXmlAttribute attribute)
        => attribute.NamespaceUri.Length == 0 &&
           attribute.LocalName switch
           {
               "additive" => attribute.Value is "base" or "sum",
               "accumulate" => attribute.Value == "none",
               "override" => attribute.Value == "normal",
               "rctx" => attribute.Value == "PPT",
               "xfrmType" => attribute.Value is "abs" or "pt",
               _ => false
           };

    /// <summary>
    /// Angles are in 60000ths of a degree, so 5400000 gives 90. A null raw value means the
    /// attribute is absent, which succeeds with a null result.
    /// </summary>
    private static bool TryReadAngle(string? raw, out double? value)
    {
        value = null;
        if (raw is null) return true;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit))
            return false;
        value = unit / 60_000.0;
        return true;
    }

    /// <summary>
    /// ??= keeps any value already set, so earlier calls take precedence over later ones for each
    /// side.
    /// </summary>
    private static void ReadTextBodyInsets(BodyProperties? bp,
                                           ref InsetAccumulator accumulator)
    {
        if (bp is null) return;
        accumulator.left ??= (long?)bp.LeftInset?.Value;
        accumulator.top ??= (long?)bp.TopInset?.Value;
        accumulator.right ??= (long?)bp.RightInset?.Value;
        accumulator.bottom ??= (long?)bp.BottomInset?.Value;
    }

    /// <summary>
    /// Null chain entries and empty values are skipped, so the earliest element in the chain with a
    /// non-empty attribute wins.
    /// </summary>
    private string? ReadLayoutProperty(
        string name,
        ref LayoutCascade cascade) =>
        cascade.chain.Where(p => p is not null)
            .Select(p => p!.GetAttributes().FirstOrDefault(c => c.LocalName == name).Value)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));
    /// <summary>
    /// A missing or unparsable value becomes 0.
    /// </summary>
    private double ReadLayoutDouble(
        string name,
        ref LayoutCascade cascade) =>
        double.TryParse(ReadLayoutProperty(name, ref cascade), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0;

    private OpenXmlElement? ReadBodyChild(
        string name,
        ref LayoutCascade cascade) =>
        cascade.chain.Where(p => p is not null)
            .SelectMany(p => p!.Elements())
            .FirstOrDefault(c => c.LocalName == name);

    /// <summary>
    /// Points are checked before percent. SpacingPoints is in hundredths of a point, so 1200 gives
    /// 12pt times _ptToDesignPx. SpacingPercent 100000 with no cascade size uses 16pt, giving 16 ×
    /// 1.2 × _ptToDesignPx.
    /// </summary>
    private double ReadSpacing(
        string name,
        double defaultValue,
        ref LayoutCascade cascade)
    {
        var element = ReadBodyChild(name, ref cascade);
        if (element?.GetFirstChild<SpacingPoints>()?.Val?.Value is { } points)
            return points / 100.0 * _ptToDesignPx;
        if (element?.GetFirstChild<SpacingPercent>()?.Val?.Value is { } percent)
            return percent / 100_000.0 * (cascade.size ?? 16.0) * _ptToDesignPx * 1.2;
        return defaultValue;
    }

    /// <summary>
    /// A span of text together with its resolved formatting. Optional members default to absent or
    /// off.
    /// </summary>
    private readonly record struct TextSegment(
        string Text,
        bool Bold,
        bool Italic,
        bool Underline,
        string Color,
        double? FontSizePt,
        double Baseline,
        string? FontFamily = null,
        double? KerningMinimumSizePt = null,
        bool Strikethrough = false,
        double? LetterSpacingPt = null);

    /// <summary>
    /// Run formatting resolved before it is split into segments. SizePt stays null when no size is
    /// found.
    /// </summary>
    private readonly record struct RunStyle(
        string Family,
        bool Bold,
        bool Italic,
        bool Underline,
        double KerningMinimumSizePt,
        bool Strikethrough,
        string Color,
        double? LetterSpacingPt,
        double BaselinePercent,
        double? SizePt);
}
