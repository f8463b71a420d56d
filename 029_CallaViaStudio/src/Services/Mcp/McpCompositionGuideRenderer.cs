/*
 * Draws a diagnostic copy of a rendered scene image with the scene's declared presenter
 * reservation shaded and outlined in orange, plus a full-width banner labelling it as a guide. A
 * scene without a reservation is rejected before any drawing happens, and the caller gets a new
 * snapshot rather than a modified input.
 */
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Services.Mcp;

// Adds a nonsemantic visual guard reflecting the complete declared exclusive region.
internal static class McpCompositionGuideRenderer
{
    internal static SKImage Render(SKImage content, Scene scene)
    {
        Rect2D reserved = PresenterLayoutValidator.GetReservedBounds(scene) ?? throw new ArgumentException("A declared presenter reservation is required.", nameof(scene));
        using SKSurface surface = SKSurface.Create(new SKImageInfo(content.Width, content.Height))
            ?? throw new InvalidOperationException("Cannot allocate diagnostic composition image.");
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        canvas.DrawImage(content, 0, 0);
        // Scene units map to pixels by image width alone, and the same factor is applied to both
        // axes; a 1920 px image of a 960-wide scene gives 2, so a reservation at (100, 50,
        // 200×100) is drawn at (200, 100, 400×200).
        float scale = (float)(content.Width / scene.Metadata.Size.Width);
        var rect = SKRect.Create((float)reserved.X * scale, (float)reserved.Y * scale, (float)reserved.Width * scale, (float)reserved.Height * scale);
        using var fill = new SKPaint { Color = new SKColor(255, 174, 48, 55), IsAntialias = true };
        using var stroke = new SKPaint { Color = new SKColor(255, 174, 48), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2F };
        canvas.DrawRect(rect, fill);
        canvas.DrawRect(rect, stroke);
        // Text grows with the image but never drops below 11: 1920 / 70 ≈ 27.4, while a 700 px
        // image would give 10 and is raised to 11.
        using var font = new SKFont(SKTypeface.Default, Math.Max(11, (float)content.Width / 70));
        using var text = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        float bannerHeight = font.Size + 12;
        using var banner = new SKPaint { Color = new SKColor(255, 174, 48) };
        canvas.DrawRect(0, 0, content.Width, bannerHeight, banner);
        // The baseline sits 4 px below the font size, inside a banner that is 12 px taller than
        // the font.
        canvas.DrawText("PRESENTER RESERVATION / GUIDE ONLY / NO LIVE CAMERA", 6, font.Size + 4, font, text);
        return surface.Snapshot();
    }
}
