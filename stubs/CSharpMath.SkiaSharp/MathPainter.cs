// Stand-in for CSharpMath's SkiaSharp painter, which no served package holds: it keeps the settings
// callers give it and reports that LaTeX rendering is not supported.
using SkiaSharp;

namespace CSharpMath.SkiaSharp;

public sealed class MathPainter
{
    public string LaTeX { get; set; } = string.Empty;
    public float FontSize { get; set; } = 14;
    public SKColor TextColor { get; set; } = SKColors.Black;
    public bool DisplayErrorInline { get; set; }

    public SKRect Measure() =>
        throw new NotSupportedException("CSharpMath SkiaSharp painter is not available in this build.");

    public void Draw(SKCanvas canvas) =>
        throw new NotSupportedException("CSharpMath SkiaSharp painter is not available in this build.");
}
