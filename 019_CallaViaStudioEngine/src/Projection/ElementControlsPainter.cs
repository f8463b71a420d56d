/*
 * Paints the element control overlay onto a SkiaSharp canvas from an ElementControlsSnapshot,
 * using the snapshot's fixed design coordinates. It draws a translucent rounded background, a row
 * of icon buttons, optional progress and volume sliders, and an optional tooltip. One paint and
 * one font are reused for every shape, with their color or size changed before each use. Parsed
 * icon paths are cached by their SVG string until Dispose.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection;

public sealed class ElementControlsPainter : IDisposable
{
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private readonly SKFont _font = new(SKTypeface.Default, 16);
    /// <summary>
    /// Icon geometry cache keyed by the raw SVG path string, so each distinct icon is parsed once
    /// per painter; entries are disposed only in Dispose.
    /// </summary>
    private readonly Dictionary<string, SKPath> _icons = [];

    public void Draw(SKCanvas canvas, ElementControlsSnapshot panel)
    {
        // Black at alpha 191 of 255 gives a semi-transparent backdrop behind the buttons.
        _paint.Color = new SKColor(0, 0, (byte)0, 191);
        canvas.DrawRoundRect(SKRect.Create(panel.BackgroundLeft, ElementControlsSnapshot.PanelTop, panel.BackgroundWidth, panel.BackgroundHeight), 16, 16, _paint);

        for (var i = 0; i < panel.Buttons.Length; i++)
        {
            var button = panel.Buttons[i];
            // Buttons sit in 64-unit cells starting at ButtonsInset; with three buttons the inset
            // is (416 - 192) / 2 = 112, so button 0 is centered at 144 and button 2 at 272.
            var centerX = panel.ButtonsInset + ElementControlsSnapshot.ButtonSize * (i + .5f);
            const float centerY = 72;
            // A disabled button never shows the white hover disc, even when the pointer is over
            // it.
            var hover = panel.HoveredIndex == i && button.Enabled;
            if (hover)
            {
                _paint.Color = SKColors.White;
                canvas.DrawCircle(centerX, centerY, 28, _paint);
            }

            _paint.Color = button.Enabled ? hover ? SKColors.Black : SKColors.White : SKColors.Gray;
            // Icons are parsed lazily on first draw and reused on later frames.
            if (!_icons.TryGetValue(button.IconPath, out var icon))
            {
                icon = SKPath.ParseSvgPathData(button.IconPath);
                _icons.Add(button.IconPath, icon);
            }

            var bounds = icon.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                continue;
            var save = canvas.Save();
            canvas.Translate(centerX, centerY);
            // The icon is uniformly scaled so its larger side becomes 30 units. The last translate
            // moves its bounds midpoint onto the button center.
            var scale = 30 / Math.Max(bounds.Width, bounds.Height);
            canvas.Scale(scale);
            canvas.Translate(-bounds.MidX, -bounds.MidY);
            canvas.DrawPath(icon, _paint);
            canvas.RestoreToCount(save);
        }

        if (panel.ShowProgress)
        {
            _paint.Color = SKColors.Gray;
            canvas.DrawRoundRect(SKRect.Create(16, 126, 384, 4), 2, 2, _paint);
            _paint.Color = SKColors.White;
            // Progress is clamped to 0..1 along a 384-unit track starting at x 16, so 0.25 puts
            // the scrubber at 112.
            var scrubberX = 16 + (float)Math.Clamp(panel.Progress, 0, 1) * 384;
            canvas.DrawRoundRect(SKRect.Create(16, 126, scrubberX - 16, 4), 2, 2, _paint);
            canvas.DrawCircle(scrubberX, 128, 6, _paint);
        }

        if (panel.ShowVolume)
        {
            _paint.Color = SKColors.Gray;
            canvas.DrawRoundRect(SKRect.Create(16, 170, 328, 4), 2, 2, _paint);
            _paint.Color = SKColors.White;
            // Volume uses a shorter 328-unit track, which leaves room to the right for the
            // percentage label drawn at x 354.
            var sliderX = 16 + (float)Math.Clamp(panel.Volume, 0, 1) * 328;
            canvas.DrawRoundRect(SKRect.Create(16, 170, sliderX - 16, 4), 2, 2, _paint);
            canvas.DrawCircle(sliderX, 172, 6, _paint);
            _font.Size = 16;
            canvas.DrawText($"{panel.Volume:P0}", 354, 176, _font, _paint);
        }

        if (string.IsNullOrEmpty(panel.Tooltip))
            return;

        _font.Size = 16;
        var width = _font.MeasureText(panel.Tooltip);
        // Tooltips wider than the background minus 24 shrink the font proportionally. With a
        // 224-wide background and text measuring 250, the size becomes 16 * 200 / 250 = 12.8, and
        // the text is measured again at the new size.
        if (width > panel.BackgroundWidth - 24)
            _font.Size *= (panel.BackgroundWidth - 24) / width;
        width = _font.MeasureText(panel.Tooltip);
        _paint.Color = SKColors.Black;
        // The tooltip box is centered on the design width, with 8 units of padding on each side of
        // the text.
        canvas.DrawRoundRect(SKRect.Create((ElementControlsSnapshot.DesignWidth - width) / 2 - 8, 4, width + 16, 30), 6, 6, _paint);
        _paint.Color = SKColors.White;
        canvas.DrawText(panel.Tooltip, ElementControlsSnapshot.DesignWidth / 2, 25, SKTextAlign.Center, _font, _paint);
    }

    /// <summary>
    /// Releases the cached icon paths, then the shared font and paint; the painter is not usable
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var icon in _icons.Values)
            icon.Dispose();
        _icons.Clear();
        _font.Dispose();
        _paint.Dispose();
    }
}
