/*
 * Draws the calibration target onto a canvas in three layers: a translucent black veil with a
 * round hole around the frame's normalized point, the heading in a dark rounded box centered near
 * the top, and a circled crosshair on the point. Every size scales with the viewport, and the
 * single paint, font and path are reset and reused on each call.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Owns the target paints and paths so they are reused across frames. Used from
/// the render thread alone, hence not synchronized.
/// </summary>
internal sealed class ProjectionCalibrationPainter : IDisposable
{
    private readonly SKFont _font;
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private readonly SKTypeface? _typeface = SKTypeface.FromFamilyName("Arial");
    private readonly SKPath _spotlight = new();

    public ProjectionCalibrationPainter()
    {
        // Falls back to the default typeface when the Arial lookup returns null.
        _font = new SKFont(_typeface ?? SKTypeface.Default, 28f, 1f, 0f);
    }

    public void Draw(SKCanvas canvas, ProjectionCalibrationFrame frame, int width, int height)
    {
        // Scale follows the tighter of the two axes against 1920x1080; for example 3840x2160 gives
        // 2 and 1280x720 gives about 0.67.
        var scale = Math.Clamp(Math.Min(width / 1920f, height / 1080f), 0.5f, 4f);
        var x = (float)(frame.X * width);
        var y = (float)(frame.Y * height);
        _spotlight.Rewind();
        // Even-odd filling turns the circle into a hole in the full-canvas rectangle, so the
        // target area stays undimmed.
        _spotlight.FillType = SKPathFillType.EvenOdd;
        _spotlight.AddRect(SKRect.Create(width, height));
        _spotlight.AddCircle(x, y, 72f * scale);
        _paint.Style = SKPaintStyle.Fill;
        _paint.Color = new SKColor(0, 0, 0, 100);
        canvas.DrawPath(_spotlight, _paint);

        _font.Size = 28f * scale;
        // Measured after resizing the font, so the box matches the drawn text; the box adds 16 px
        // of scaled padding on each side.
        var textWidth = _font.MeasureText(frame.Heading);
        _paint.Style = SKPaintStyle.Fill;
        _paint.Color = new SKColor(0, 0, 0, 180);
        canvas.DrawRoundRect(SKRect.Create((width - textWidth) / 2f - 16f * scale, 22f * scale,
            textWidth + 32f * scale, 44f * scale), 8f * scale, 8f * scale, _paint);
        _paint.Color = SKColors.White;
        canvas.DrawText(frame.Heading, width / 2f, 53f * scale, SKTextAlign.Center, _font, _paint);

        _paint.Style = SKPaintStyle.Stroke;
        // The dark, wider stroke goes down first and the thinner white one on top, keeping the
        // crosshair visible on both light and dark content.
        for (var pass = 0; pass < 2; pass++)
        {
            _paint.Color = pass == 0 ? new SKColor(0, 0, 0, 140) : new SKColor(255, 255, 255, 150);
            _paint.StrokeWidth = (pass == 0 ? 4 : 2) * scale;
            canvas.DrawCircle(x, y, 18f * scale, _paint);
            canvas.DrawLine(x - 6f * scale, y, x + 6f * scale, y, _paint);
            canvas.DrawLine(x, y - 6f * scale, x, y + 6f * scale, _paint);
        }
    }

    public void Dispose()
    {
        _font.Dispose();
        _spotlight.Dispose();
        // Only the looked-up typeface is disposed, never the shared default one.
        _typeface?.Dispose();
        _paint.Dispose();
    }
}
