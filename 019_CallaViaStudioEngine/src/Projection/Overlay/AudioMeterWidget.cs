/*
 * Draws a 200×84 stereo level meter in the centre band: a translucent black panel, two rounded
 * tracks, and green, yellow and red fills for the left and right levels, each with its label.
 * Paints and font are created lazily on the first Draw and released by Dispose. Draw recreates
 * them if it is called again after Dispose. GetVersion hashes every snapshot field that Draw
 * reads, so the hash changes when any drawn input changes.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>顶部中间的立体声音量条（绿/黄/红分段）。不显示 dB/LUFS 读数，
/// 只有 L/R 两根级别条 + 标签。</summary>
internal sealed class AudioMeterWidget : IOverlayWidget
{
    /// <summary>
    /// All six resources are created together by EnsureResources and nulled together by Dispose, so
    /// checking _bg alone tells whether they exist.
    /// </summary>
    private SKPaint? _bg;
    private SKPaint? _track;
    private SKPaint? _fill;
    private SKPaint? _label;
    private SKTypeface? _typeface;
    private SKFont? _font;

    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => 200;
    public int Height => 84;

    public bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowAudio;

    /// <summary>
    /// Combines the visibility flag, both levels and both labels, which are all the inputs Draw
    /// uses.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot s) =>
        HashCode.Combine(s.ShowAudio, s.AudioLevelL, s.AudioLevelR,
                         s.AudioLabelL, s.AudioLabelR);

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot s)
    {
        // Must run first because the paints are null until the first Draw and again after Dispose.
        EnsureResources();

        canvas.DrawRect(new SKRect(0, 0, Width, Height), _bg);

        // Bars start after the label column, so barW = 200 - 42 - 16 = 142 pixels.
        const float barX = 42f, rightPad = 16f;
        float barW = Width - barX - rightPad;
        const float topL = 22f, topR = 48f, barH = 16f;

        // The left bar covers y 22 to 38 and the right bar 48 to 64. The value 16 passed as the
        // height argument equals barH.
        DrawBar(canvas, barX, barW, topL, rightPad, s.AudioLevelL, _track!, _fill!);
        DrawBar(canvas, barX, barW, topR, rightPad, s.AudioLevelR, _track!, _fill!);

        // Labels sit at x 14, centred on each bar's middle: 22 + 8 = 30 for the left bar and 56
        // for the right.
        DrawLabel(canvas, s.AudioLabelL, 14f, topL + barH / 2f, _font!, _label!);
        DrawLabel(canvas, s.AudioLabelR, 14f, topR + barH / 2f, _font!, _label!);
    }

    private void EnsureResources()
    {
        if (_bg != null) return;
        _bg = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true, Style = SKPaintStyle.Fill };
        _track = new SKPaint { Color = new SKColor(255, 255, 255, 40), IsAntialias = true, Style = SKPaintStyle.Fill };
        _fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _label = new SKPaint { Color = SKColors.White, IsAntialias = true };
        _typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.Bold,
            SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        // Falls back to the default typeface when the named family cannot be resolved.
        _font = new SKFont(_typeface ?? SKTypeface.Default, 20f, 1f, 0f)
        {
            Subpixel = true,
            Edging = SKFontEdging.SubpixelAntialias,
        };
    }

    public void Dispose()
    {
        _bg?.Dispose(); _track?.Dispose(); _fill?.Dispose();
        _label?.Dispose();
        _font?.Dispose(); _typeface?.Dispose();
        // Clearing the fields lets EnsureResources rebuild everything if Draw runs after Dispose.
        _bg = _track = _fill = null; _label = null;
        _font = null; _typeface = null;
    }

    private static void DrawBar(SKCanvas canvas, float x, float w, float top, float h, float level,
        SKPaint track, SKPaint fill)
    {
        // The track is always drawn, so a silent channel still shows an empty rounded bar.
        canvas.DrawRoundRect(new SKRect(x, top, x + w, top + h), 6f, 6f, track);
        // Clamps the level to 0..1. Values at or below 0.0001 draw no fill at all.
        float lv = level < 0f ? 0f : level > 1f ? 1f : level;
        if (lv <= 0.0001f) return;

        var grLive = new SKColor(60, 200, 90, 255);
        var yeLive = new SKColor(235, 200, 40, 255);
        var rdLive = new SKColor(235, 60, 40, 255);
        const float fullScale = 0.6f, hotScale = 0.85f;

        // Each segment is clipped to its own band. For level 0.9 with w 142: green 42 to 127.2,
        // yellow 127.2 to 162.7, red 162.7 to 169.8.
        DrawSegment(canvas, x, w, top, h, 0f, MinF(lv, fullScale), grLive, fill);
        if (lv > fullScale)
            DrawSegment(canvas, x, w, top, h, fullScale, MinF(lv, hotScale), yeLive, fill);
        if (lv > hotScale)
            DrawSegment(canvas, x, w, top, h, hotScale, lv, rdLive, fill);
    }

    private static void DrawSegment(SKCanvas canvas, float x, float w, float top, float h,
        float from, float to, SKColor color, SKPaint fill)
    {
        // The shared fill paint is recoloured before each segment, so segments must be drawn one
        // after another, never batched.
        fill.Color = color;
        canvas.DrawRect(new SKRect(x + from * w, top, x + to * w, top + h), fill);
    }

    /// <summary>标签 y 锚在调用方给的条中心。</summary>
    private static void DrawLabel(SKCanvas canvas, string text,
        float x, float cy, SKFont font, SKPaint paint)
    {
        font.GetFontMetrics(out var m);
        // Skia's ascent is negative, so subtracting half of ascent plus descent moves the baseline
        // down until the glyphs are centred on cy.
        float y = cy - (m.Ascent + m.Descent) / 2f;   // 文本垂直中心 = 条中心
        canvas.DrawText(text, x, y, font, paint);
    }

    private static float MinF(float a, float b) => a < b ? a : b;
}
