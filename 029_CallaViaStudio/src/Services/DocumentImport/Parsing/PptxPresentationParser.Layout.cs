using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>The four body insets in EMU as found so far; null sides are still open.</summary>
    private struct InsetAccumulator
    {
        internal long? left, top, right, bottom;
    }

    /// <summary>
    /// The properties elements a paragraph setting is looked up in, most specific first, and the
    /// font size in points the percent spacings scale.
    /// </summary>
    private struct LayoutCascade
    {
        internal OpenXmlElement?[] chain;
        internal double? size;
    }

    private static void ReadInsets(BodyProperties? bodyProperties, ref (long? left, long? top, long? right, long? bottom) insets)
    {
        if (bodyProperties is null) return;
        // The first scope that sets a side wins, so only open sides are filled.
        insets.left ??= bodyProperties.LeftInset?.Value;
        insets.top ??= bodyProperties.TopInset?.Value;
        insets.right ??= bodyProperties.RightInset?.Value;
        insets.bottom ??= bodyProperties.BottomInset?.Value;
    }

    private static IEnumerable<OpenXmlElement> AbsoluteChildElements(OpenXmlElement element, string? localName) =>
        element.ChildElements.Where(child => localName is null || child.LocalName == localName);

    /// <summary>The named child of the first properties element in the chain that has one.</summary>
    private static OpenXmlElement? GetChild(OpenXmlCompositeElement?[] chain, string localName) =>
        chain.Where(properties => properties is not null)
            .Select(properties => properties!.ChildElements.FirstOrDefault(child => child.LocalName == localName))
            .FirstOrDefault(child => child is not null);

    /// <summary>The named attribute of the first properties element in the chain that sets it.</summary>
    private static string? GetValue(OpenXmlCompositeElement?[] chain, string attributeName) =>
        chain.Where(properties => properties is not null)
            .Select(properties => properties!.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == attributeName).Value)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));

    /// <summary>A distance attribute in EMU; 0 when no scope sets it.</summary>
    private static double ReadDistance(OpenXmlCompositeElement?[] chain, string attributeName) =>
        double.TryParse(GetValue(chain, attributeName), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Paragraph spacing in design pixels: points are hundredths of a point; a percent spacing
    /// scales the default 16 pt line by 1.2, as the cascade reader does.
    /// </summary>
    private double ReadSpacing(OpenXmlCompositeElement?[] chain, string localName, double defaultValue)
    {
        var element = GetChild(chain, localName);
        if (element?.GetFirstChild<SpacingPoints>()?.Val?.Value is { } points)
            return points / 100.0 * _ptToDesignPx;
        if (element?.GetFirstChild<SpacingPercent>()?.Val?.Value is { } percent)
            return percent / 100_000.0 * 16.0 * _ptToDesignPx * 1.2;
        return defaultValue;
    }
}
