/*
 * Draws one taskbar toolbar icon as a square premultiplied BGRA bitmap. The action chooses the
 * accent colour, and the action plus the active flag choose the Material glyph. The glyph's SVG
 * path is scaled to 72% of the side and centred. Only an active streaming button gets a filled
 * accent rounded square with a white glyph. The caller owns the returned bitmap, and on any
 * failure it is disposed here before the rethrow.
 */
using Material.Icons;
using SkiaSharp;

namespace CallaVia.Studio.Services.Windows;

internal static class TaskbarToolbarVisuals
{
    internal static readonly SKColor RecordingColor = new(220, 53, 69);
    internal static readonly SKColor StreamingColor = new(0, 120, 212);

    internal static SKBitmap Render(TaskbarToolbarAction action, bool active, int size)
    {
        // Accepted sizes are 16 through 256 inclusive.
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 16);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(size, 256);

        SKBitmap bitmap = new(size, size, SKColorType.Bgra8888, SKAlphaType.Premul);
        try
        {
            using SKCanvas canvas = new(bitmap);
            canvas.Clear(SKColors.Transparent);
            using SKPaint paint = new() { IsAntialias = true };

            SKColor accent = action switch
            {
                TaskbarToolbarAction.Recording => RecordingColor,
                TaskbarToolbarAction.Streaming => StreamingColor,
                _ => new SKColor(144, 144, 144),
            };
            bool pressed = active && action == TaskbarToolbarAction.Streaming;
            if (pressed)
            {
                paint.Color = accent;
                canvas.DrawRoundRect(new(1, 1, size - 1, size - 1), size / 8f, size / 8f, paint);
            }

            MaterialIconKind kind = action switch
            {
                TaskbarToolbarAction.Recording => active ? MaterialIconKind.Stop : MaterialIconKind.RecordRec,
                TaskbarToolbarAction.Streaming => active ? MaterialIconKind.BroadcastOff : MaterialIconKind.Broadcast,
                _ => MaterialIconKind.Cog,
            };
            using SKPath? path = SKPath.ParseSvgPathData(MaterialIconDataProvider.GetData(kind))
                ?? throw new InvalidOperationException($"Missing taskbar icon: {kind}");
            SKRect bounds = path.Bounds;
            // The longer side of the path fills 72% of the bitmap, so for size 32 and bounds 24 by
            // 20 the scale is 32 * 0.72 / 24 = 0.96.
            float scale = size * 0.72f / MathF.Max(bounds.Width, bounds.Height);
            // Shifts so the path's midpoint, after scaling, lands on the bitmap centre.
            canvas.Translate(size / 2f - bounds.MidX * scale, size / 2f - bounds.MidY * scale);
            canvas.Scale(scale);
            paint.Color = pressed ? SKColors.White : accent;
            canvas.DrawPath(path, paint);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }
}
