using CallaVia.Text.Unicode;
using HarfBuzzSharp;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// One contiguous UTF-16 span resolved to one Skia font.
/// </summary>
public sealed record TextFontUsage(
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
