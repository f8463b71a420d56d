/*
 * Base class for text badges. Subclasses choose the region, visibility and text, and may override
 * the size, dot, dot color and centering. Draw fills a translucent black rectangle, optionally
 * puts a colored dot at the left, and then draws the text centered vertically.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal abstract class StatusBadgeWidget : IOverlayWidget
{
    private SKPaint? _bgPaint, _dotPaint, _textPaint;
    private SKTypeface? _typeface;
    private SKFont? _font;

    public abstract OverlayBandRegion Region { get; }
    public abstract bool IsVisible(ProjectionOverlaySnapshot snapshot);
    protected abstract string? Text(ProjectionOverlaySnapshot snapshot);

    public virtual int Width => 240;
    public virtual int Height => 84;
    /// <summary>
    /// Hashing visibility and text together lets a change in either give a new version value.
    /// </summary>
    public virtual int GetVersion(ProjectionOverlaySnapshot snapshot) => HashCode.Combine(IsVisible(snapshot), Text(snapshot));

    protected virtual bool HasDot => true;
    protected virtual bool CenterText => false;
    protected virtual SKColor DotColor => SKColors.White;

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        EnsureResources();
        canvas.DrawRect(new SKRect(0, 0, Width, Height), _bgPaint!);
        float centerY = Height / 2f;
        float textX = CenterText ? Width / 2f : 22;
        if (HasDot)
        {
            _dotPaint!.Color = DotColor;
            canvas.DrawCircle(32, centerY, 10, _dotPaint);
            // With a dot, text starts at x=56, to the right of the dot, which spans 22 to 42.
            textX = 56;
        }
        _font!.GetFontMetrics(out var metrics);
        // Ascent is negative in Skia, so subtracting half of ascent plus descent centers the glyph
        // box on centerY; ascent -32 and descent 8 at centerY 42 give a baseline of 54.
        float baseline = centerY - (metrics.Ascent + metrics.Descent) / 2;
        canvas.DrawText(Text(snapshot) ?? "", textX, baseline, CenterText ? SKTextAlign.Center : SKTextAlign.Left, _font, _textPaint!);
    }

    private void EnsureResources()
    {
        // All resources are created together, so a non-null _bgPaint means all of them exist.
        if (_bgPaint is not null) return;
        _bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true, Style = SKPaintStyle.Fill };
        _dotPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        _typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        // If the family lookup yields null, the default typeface is used instead, at size 34.
        _font = new SKFont(_typeface ?? SKTypeface.Default, 34) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
    }

    public void Dispose()
    {
        _bgPaint?.Dispose();
        _dotPaint?.Dispose();
        _textPaint?.Dispose();
        _font?.Dispose();
        _typeface?.Dispose();
        // Nulling the fields lets a later Draw rebuild everything through EnsureResources.
        _bgPaint = _dotPaint = _textPaint = null;
        _font = null;
        _typeface = null;
    }
}
