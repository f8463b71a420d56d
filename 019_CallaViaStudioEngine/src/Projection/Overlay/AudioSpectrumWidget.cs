/*
 * Draws a 300×84 spectrum panel in the centre band: one rounded track per band, filled from the
 * bottom by the band's level and coloured green, yellow or red. Paints are created lazily on first
 * Draw and released by Dispose. Redraw detection relies on SpectrumSeq rather than on the band
 * values themselves.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>顶部中间的频谱仪（默认 24 柱），只显示频带柱。绿 &lt;60% / 黄 60–85% / 红 ≥85%。</summary>
internal sealed class AudioSpectrumWidget : IOverlayWidget
{
    private SKPaint? _bg;
    private SKPaint? _track;
    private SKPaint? _fill;

    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => 300;
    public int Height => 84;

    public bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowSpectrum;

    /// <summary>
    /// Only the flag and SpectrumSeq are hashed, so new band values are picked up only when the
    /// sequence number changes.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot s) => HashCode.Combine(s.ShowSpectrum, s.SpectrumSeq);

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot s)
    {
        EnsureResources();

        canvas.DrawRect(new SKRect(0, 0, Width, Height), _bg);

        var bands = s.SpectrumBands;
        var track = _track!;
        var fill = _fill!;

        // With null or empty bands, 24 empty tracks are drawn.
        int count = bands != null && bands.Length > 0 ? bands.Length : 24;

        const float padX = 16f, gap = 3f;
        // For 24 bands: (300 - 32 - 3 × 23) / 24 ≈ 8.29 pixels per bar.
        float barW = (Width - padX * 2 - gap * (count - 1)) / count;
        // Returns after the background when there are so many bands that each bar would be under
        // one pixel wide.
        if (barW < 1) return;

        const float padY = 14f;
        // Each bar is 84 - 28 = 56 pixels tall.
        float barH = Height - padY * 2;

        for (int i = 0; i < count; i++)
        {
            float x = padX + i * (barW + gap);
            // 轨道
            canvas.DrawRoundRect(new SKRect(x, padY, x + barW, padY + barH), Math.Min(barW / 2, 2f), Math.Min(barW / 2, 2f), track);
            float level = bands != null && bands.Length > 0 ? bands[i] : 0f;
            // NaN or infinite levels become 0, then all levels are clamped to 0..1. Levels at or
            // below 0.001 leave only the track.
            if (!float.IsFinite(level)) level = 0f;
            level = Math.Clamp(level, 0, 1);
            if (level <= 0.001f) continue;

            float fillH = level * barH;
            fill.Color = level < 0.6f
                ? new SKColor(60, 200, 90, 255)    // 绿
                : level < 0.85f
                    ? new SKColor(235, 200, 40, 255)  // 黄
                    : new SKColor(230, 60, 40, 255);  // 红

            // Fills grow upward from the bar bottom: level 0.5 gives fillH 28, a rect from y 42 to
            // 70.
            canvas.DrawRect(new SKRect(x, padY + barH - fillH, x + barW, padY + barH), fill);
        }
    }

    private void EnsureResources()
    {
        if (_bg != null) return;
        _bg = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true, Style = SKPaintStyle.Fill };
        _track = new SKPaint { Color = new SKColor(255, 255, 255, 28), IsAntialias = true, Style = SKPaintStyle.Fill };
        _fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
    }

    public void Dispose()
    {
        _bg?.Dispose(); _track?.Dispose(); _fill?.Dispose();
        _bg = _track = _fill = null;
    }
}
