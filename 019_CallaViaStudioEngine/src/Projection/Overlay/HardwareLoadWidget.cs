/*
 * Draws a 360×84 panel in the left band with three equal cells for CPU, GPU and RAM load, each
 * showing a text line and a progress bar below it. Resources are created lazily on the first Draw
 * and released by Dispose. A negative percentage is treated as unknown: the cell shows a dash and
 * an empty track.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>顶部左侧的 CPU/GPU/RAM 负载指标（数值文字在上、进度条在下）。值未知（&lt;0）
/// 时显示「—」与空轨道。</summary>
internal sealed class HardwareLoadWidget : IOverlayWidget
{
    private SKPaint? _bg;
    private SKPaint? _textPaint;
    private SKPaint? _trackPaint;
    private SKPaint? _fillPaint;
    private SKTypeface? _typeface;
    private SKFont? _font;

    public OverlayBandRegion Region => OverlayBandRegion.Left;
    public int Width => 360;
    public int Height => 84;

    public bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowHardware;

    /// <summary>
    /// Hashes the flag and the three integer percentages Draw reads.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot s) => HashCode.Combine(s.ShowHardware, s.CpuPercent, s.GpuPercent, s.RamPercent);

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot s)
    {
        EnsureResources();

        canvas.DrawRect(new SKRect(0, 0, Width, Height), _bg);

        const float padX = 16f, gap = 12f;
        // cellW = (360 - 32 - 24) / 3 ≈ 101.33, so the cells start at x 16, 129.33 and 242.67.
        float cellW = (Width - padX * 2 - gap * 2) / 3f;

        DrawCell(canvas, padX + 0 * (cellW + gap), cellW, "CPU", s.CpuPercent);
        DrawCell(canvas, padX + 1 * (cellW + gap), cellW, "GPU", s.GpuPercent);
        DrawCell(canvas, padX + 2 * (cellW + gap), cellW, "RAM", s.RamPercent);
    }

    private void EnsureResources()
    {
        if (_bg != null) return;
        _bg = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true, Style = SKPaintStyle.Fill };
        _textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        _trackPaint = new SKPaint { Color = new SKColor(255, 255, 255, 50), IsAntialias = true, Style = SKPaintStyle.Fill };
        _fillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold,
            SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        _font = new SKFont(_typeface ?? SKTypeface.Default, 18f, 1f, 0f)
        {
            Subpixel = true,
            Edging = SKFontEdging.SubpixelAntialias
        };
    }

    public void Dispose()
    {
        _bg?.Dispose(); _textPaint?.Dispose(); _trackPaint?.Dispose(); _fillPaint?.Dispose();
        _font?.Dispose(); _typeface?.Dispose();
        // Nulling the fields lets EnsureResources rebuild them if Draw runs after Dispose.
        _bg = _textPaint = _trackPaint = null; _fillPaint = null;
        _font = null; _typeface = null;
    }

    private void DrawCell(SKCanvas canvas, float x0, float cellW, string label, int percent)
    {
        var font = _font!;
        var paint = _textPaint!;
        // Values above 100 are shown as 100. Negative values show the label and a dash.
        string valueText = percent >= 0
            ? $"{label} {(percent > 100 ? 100 : percent)}%"
            : $"{label} —";
        font.GetFontMetrics(out var fm);
        // Centres the text on y 26, that is the 8-pixel top offset plus half of 36, using Skia's
        // negative ascent.
        float textY = 8f + 18f - (fm.Ascent + fm.Descent) / 2f;
        canvas.DrawText(valueText, x0, textY, font, paint);

        const float barY = 48f, barH = 14f;
        // The track is drawn before the unknown check, so unknown values still show an empty bar.
        canvas.DrawRoundRect(new SKRect(x0, barY, x0 + cellW, barY + barH), barH / 2f, barH / 2f, _trackPaint!);
        if (percent < 0) return;
        int p = percent > 100 ? 100 : percent;
        // Thresholds: 59 stays green, 60 to 84 turns yellow, 85 and above turns red.
        _fillPaint!.Color = p < 60 ? new SKColor(60, 200, 90, 255)
            : p < 85 ? new SKColor(235, 180, 40, 255)
            : new SKColor(230, 60, 40, 255);
        // For example, 45% of a 101.33-pixel cell fills about 45.6 pixels. 0% gives zero width and
        // is skipped by the 0.5 check.
        float fillW = cellW * p / 100f;
        if (fillW > 0.5f) canvas.DrawRoundRect(new SKRect(x0, barY, x0 + fillW, barY + barH), barH / 2f, barH / 2f, _fillPaint!);
    }
}
