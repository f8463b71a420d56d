/*
 * Checks that the recording widget of SkiaProjectionOverlay draws nothing until the shared
 * ProjectionOverlayState is set to recording. CountDotPixels draws the overlay onto a black
 * 1280×720 surface. It then counts strongly red pixels in the top 180 rows of the left 640
 * columns.
 */
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineProjectionOverlayTests
{
    private const int Width = 1280, Height = 720;

    private static int CountDotPixels(SkiaProjectionOverlay overlay, ProjectionOverlayConfig config)
    {
        using var surface = SKSurface.Create(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Black);
        overlay.Draw(surface.Canvas, Width, Height, SKRect.Create(Width, Height), config);
        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        var count = 0;
        for (var y = 0; y < Height / 4; y++)
        for (var x = 0; x < Width / 2; x++)
        {
            var pixel = bitmap.GetPixel(x, y);
            // A pixel counts when its red is above 200 and its green and blue are below 80, so
            // white text or black background never counts.
            if (pixel.Red > 200 && pixel.Green < 80 && pixel.Blue < 80) count++;
        }
        return count;
    }

    [Fact]
    public void RecordingWidgetIsDrawnWhileRecordingIsShown()
    {
        var state = new ProjectionOverlayState();
        using var overlay = new SkiaProjectionOverlay(state, OverlayWidgetFactory.Create, () => 0);
        var config = new ProjectionOverlayConfig { EnabledWidgets = [OverlayWidgetKind.Recording] };

        // With recording off, the enabled widget must leave that region with no red pixels.
        Assert.Equal(0, CountDotPixels(overlay, config));
        state.SetRecording(true, "REC 00:00:05");
        // Setting recording on the same state object changes what the next Draw produces, without
        // rebuilding the overlay.
        Assert.True(CountDotPixels(overlay, config) > 20);
    }
}
