using System.Collections.Immutable;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// One UTF-16 text range together with the font requested and the font resolved for it.
/// </summary>
public sealed record McpMotionFontUsage(
    int Start,
    int Length,
    string RequestedFamily,
    string ResolvedFamily,
    int ResolvedWeight,
    string ResolvedSlant,
    bool GlyphFallback,
    int MissingGlyphs,
    int RequestedWeight,
    string RequestedSlant);

/// <summary>
/// Effective text typography and layout captured for a text item.
/// </summary>
public sealed record McpMotionTextInspection(
    string Text,
    string RequestedFontFamily,
    double RequestedFontSize,
    double EffectiveBaseFontSize,
    double AutoFitScale,
    string AutoFit,
    bool ClipToViewport,
    double LayoutWidth,
    double LayoutHeight,
    double MeasuredContentWidth,
    double MeasuredContentHeight,
    McpMotionInspectionRect InkBounds,
    double ScrollOffsetY,
    McpMotionInspectionRect VisibleLocalInkBounds,
    McpMotionInspectionRect CanvasInkBounds,
    bool InkExceedsViewport,
    bool ContentHeightExceedsViewport,
    double FirstLineHeight,
    double FirstLineAscent)
{
    /// <summary>
    /// Defaults to Empty rather than the default ImmutableArray, which is uninitialized and throws
    /// when enumerated or counted, so a record built without setting Fonts still reads as zero font
    /// ranges. As an init-only property outside the positional list, it can be set in an
    /// initializer or a with-expression.
    /// </summary>
    public ImmutableArray<McpMotionFontUsage> Fonts { get; init; } = ImmutableArray<McpMotionFontUsage>.Empty;
}
